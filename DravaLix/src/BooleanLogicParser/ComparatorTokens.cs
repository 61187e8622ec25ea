/*
 * Marker token types carrying no data of their own. Evaluator picks the comparison test by
 * checking a token's comparator subclass, and Parser relies on OperandToken to recognise the logic
 * operators that join two boolean terms.
 */
namespace BooleanLogicParser
{
    /// <summary>
    /// Parser throws a syntax error when any ComparatorToken follows a comparator, negation or
    /// closing parenthesis.
    /// </summary>
    public class ComparatorToken : Token
    {
        public ComparatorToken()
            : base()
        {
        }
    }

    public class EqualToken : ComparatorToken
    {
        public EqualToken()
            : base()
        {
        }
    }

    public class BiggerToken : ComparatorToken
    {
        public BiggerToken()
            : base()
        {
        }
    }

    public class SmallerToken : ComparatorToken
    {
        public SmallerToken()
            : base()
        {
        }
    }

    public class BiggerEqualToken : ComparatorToken
    {
        public BiggerEqualToken()
            : base()
        {
        }
    }

    public class SmallerEqualToken : ComparatorToken
    {
        public SmallerEqualToken()
            : base()
        {
        }
    }

    /// <summary>
    /// Parser.Parse joins terms while the current token is an OperandToken, applying AND for
    /// AndToken and OR for any other subclass.
    /// </summary>
    public class OperandToken : Token
    {
        public OperandToken()
            : base()
        {
        }
    }
}
