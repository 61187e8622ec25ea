namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Specialised class of an edit operation for swapping two commands
    /// </summary>
    public sealed class SwapCommands : EditOperation
    {
        /// <summary>
        /// Only the two positions are stored, not the command contents. Swapping the same two
        /// positions again restores the original order.
        /// </summary>
        private uint MyNumber1;
        private uint MyNumber2;

        /// <summary>
        /// Command number 1
        /// </summary>
        public uint Number1
        {
            get { return MyNumber1; }
        }

        /// <summary>
        /// Command number 2
        /// </summary>
        public uint Number2
        {
            get { return MyNumber2; }
        }

        /// <summary>
        /// Construct a SwapCommands object
        /// </summary>
        /// <param name="number1">Number of the first command</param>
        /// <param name="number2">Number of the second command</param>
        public SwapCommands(uint number1, uint number2)
        {
            MyNumber1 = number1;
            MyNumber2 = number2;
        }
    }
}
