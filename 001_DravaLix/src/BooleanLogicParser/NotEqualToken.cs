namespace BooleanLogicParser
{
    /// <summary>
    /// Class for inequality token
    /// </summary>
    public class NotEqualToken : Token
        , ComparatorToken
    {
        /// <summary>
        /// Ctor for inequality token in Boolean expression
        /// </summary>
        public NotEqualToken()
        {
        }
    }
}
