/*
 * Orders strings so that runs of digits compare by their numeric value and the text between them
 * compares as text, putting "item2" before "item10". Each string is split once into text and digit
 * parts, and the parts are cached under the original string. The parts are then compared one by
 * one. The ascending flag only flips the sign of the result, and Dispose empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DravaLix.PkgDataTypes
{
    public class AlphanumericComparer : IComparer<string>, IDisposable
    {
        private readonly bool isAscending;
        /// <summary>
        /// Split parts keyed by the unmodified input string; it gains one entry for each distinct
        /// string until Dispose.
        /// </summary>
        private Dictionary<string, string[]> table = new Dictionary<string, string[]>();

        public AlphanumericComparer(bool inAscendingOrder = true)
        {
            this.isAscending = inAscendingOrder;
        }

        int IComparer<string>.Compare(string x, string y)
        {
            return Compare(x, y);
        }

        public int Compare(string x, string y)
        {
            if (x == y)
                return 0;

            string[] arr1;
            if (!table.TryGetValue(x, out arr1))
            {
                // The capturing group keeps the digit runs in the result, so "file10b" gives
                // ["file","10","b"] and "file2" gives ["file","2",""]. Spaces are removed first,
                // so "a 1" and "a1" split alike.
                arr1 = Regex.Split(x.Replace(" ", ""), "([0-9]+)");
                table.Add(x, arr1);
            }
            string[] arr2;
            if (!table.TryGetValue(y, out arr2))
            {
                arr2 = Regex.Split(y.Replace(" ", ""), "([0-9]+)");
                table.Add(y, arr2);
            }

            int len = Math.Min(arr1.Length, arr2.Length);

            int returnVal;

            for (int i = 0; i < len; i++)
            {
                if (arr1[i] != arr2[i])
                {
                    // For example, "file2" and "file10" first differ at index 1, where 2 < 10
                    // gives -1.
                    returnVal = PartCompare(arr1[i], arr2[i]);
                    return isAscending ? returnVal : -returnVal;
                }
            }
            // When all shared parts match, the shorter part list sorts first, as a prefix does.
            if (arr2.Length > arr1.Length)
                returnVal = -1;
            else if (arr1.Length > arr2.Length)
                returnVal = 1;
            else
                returnVal = 0;

            return isAscending ? returnVal : -returnVal;
        }
        private static int PartCompare(string left, string right)
        {
            int x, y;
            // A digit run too long for int, such as 99999999999, fails TryParse and is compared as
            // text, like any non-numeric part.
            if (!int.TryParse(left, out x))
                return left.CompareTo(right);

            if (!int.TryParse(right, out y))
                return left.CompareTo(right);

            return x.CompareTo(y);
        }

        public void Dispose()
        {
            table.Clear();
            table = null;
        }
    }
}
