namespace BooleanLogicParser
{
    /// <summary>
    /// Class for inequality token
    /// </summary>
    public class NotEqualToken
        : ComparatorToken
    {
        /// <summary>
        /// Ctor for inequality token in Boolean expression
        /// </summary>
        public NotEqualToken()
        {
        }
    }
}
