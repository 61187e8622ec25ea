using System;

namespace BELBEFEN
{
    /// <summary>
    /// posFrom and posTo are array references, so copies of this struct share them. cmdNr counts
    /// from 0, and msg may be null.
    /// </summary>
    public struct ExtServerCmd
    {
        /// <summary>
        /// Command number for this command (count starts at 0)
        /// </summary>
        public int cmdNr;

        /// <summary>
        /// String parameter for this command. (may be NULL)
        /// </summary>
        public string msg;

        /// <summary>
        /// Start position of object
        /// </summary>
        public int[] posFrom;

        /// <summary>
        /// Target position of object
        /// </summary>
        public int[] posTo;

        /// <summary>
        /// Target height for placement
        /// </summary>
        public double hoehe;

    }//end struct
}
