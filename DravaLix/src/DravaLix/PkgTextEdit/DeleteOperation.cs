/*
 * Undo record for a deletion. It holds pairs of command number and command XML, kept in ascending
 * number order, so the deleted commands can be read back by index.
 */
using System.Collections.Generic;

namespace DravaLix.PkgTextEdit
{
    public sealed class DeleteOperation : EditOperation
    {
        #region Inner Classes

        private struct Element : System.IComparable<Element>
        {
            public uint Number;
            public string Xml;

            public int CompareTo(Element other)
            {
                //Outcome is relative to the object calling the method.Ergo:
                //a.CompareTo(b) = -1, if a < b
                //a.CompareTo(b) = 0, if a == b
                //a.CompareTo(b) = 1, if a > b
                return Number.CompareTo(other.Number);
            }
        }
        #endregion Inner Classes

        #region Data Members

        List<Element> MyElements = new List<Element>();

        #endregion
        /// <summary>
        /// Re-sorts after every addition. Adding 5 and then 2 gives index 0 = 2. Equal numbers keep
        /// no fixed order, since List.Sort is not stable.
        /// </summary>
        public void Add(uint number, string xml)
        {
            Element elem = new Element();
            elem.Number = number;
            elem.Xml = xml;
            MyElements.Add(elem);
            MyElements.Sort();
        }
        public int CountElements
        {
            get { return MyElements.Count; }
        }
        /// <summary>
        /// idx is a position in the sorted list, not a command number.
        /// </summary>
        public uint Number(int idx)
        {
            return MyElements[idx].Number;
        }
        public string Xml(int idx)
        {
            return MyElements[idx].Xml;
        }
    }
}
