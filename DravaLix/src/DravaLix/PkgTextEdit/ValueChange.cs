namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Specialised class of an edit operation for changing command values
    /// </summary>
    public sealed class ValueChange : EditOperation
    {
        /// <summary>
        /// Both XML snapshots of one command are held, so the change can be applied in either
        /// direction. Number is the command position at the time of the change.
        /// </summary>
        private uint MyNumber;
        private string MyXmlBefore;
        private string MyXmlAfter;

        /// <summary>
        /// Command number
        /// </summary>
        public uint Number
        {
            get { return MyNumber; }
        }

        /// <summary>
        /// XML before change
        /// </summary>
        public string XmlBefore
        {
            get { return MyXmlBefore; }
        }

        /// <summary>
        /// XML after change
        /// </summary>
        public string XmlAfter
        {
            get { return MyXmlAfter; }
        }

        /// <summary>
        /// Construct a ValueChange object
        /// </summary>
        /// <param name="number">Number of the command</param>
        /// <param name="before">XML before change</param>
        /// <param name="after">XML after change</param>
        public ValueChange(uint number, string before, string after)
        {
            MyNumber = number;
            MyXmlBefore = before;
            MyXmlAfter = after;
        }
    }
}
