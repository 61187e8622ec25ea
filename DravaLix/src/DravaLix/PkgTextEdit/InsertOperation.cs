/*
 * Undo record for an insertion: the XML of each inserted command and the position at which they
 * went in.
 */
using System.Collections.Generic;

namespace DravaLix.PkgTextEdit
{
    public sealed class InsertOperation : EditOperation
    {
        #region Data Members

        List<string> MyCommandsXml = new List<string>();
        uint MyPosition;

        #endregion
        public uint Position
        {
            get { return MyPosition; }
        }
        public InsertOperation(uint position, List<string> commandsXml)
        {
            // AddRange copies the entries, so later changes to the caller's list do not alter this
            // record; a null list throws ArgumentNullException here.
            MyCommandsXml.AddRange(commandsXml);
            MyPosition = position;
        }
        public int CommandCount
        {
            get { return MyCommandsXml.Count; }
        }
        public string CommandXml(int command)
        {
            return MyCommandsXml[command];
        }
    }
}
