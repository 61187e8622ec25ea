/*
 * A token class hierarchy whose abstract base carries a float value and a variable name. The
 * subclasses add no members and serve only as type markers for the and/or operators, true and
 * false literals, variables, numbers, open and closed parentheses, and negation.
 */
namespace BooleanLogicParser
{
    public abstract class Token
    {
        public float numberValue;
        public string varName = "";
    }

    public class OrToken : OperandToken
    {
    }

    public class AndToken : OperandToken
    {
    }

    public class BooleanValueToken : Token
    {
    }

    public class FalseToken : BooleanValueToken
    {
    }

    public class TrueToken : BooleanValueToken
    {
    }

    public class VariableToken : Token
    {
    }

    public class NumberToken : Token
    {
    }

    public class ParenthesisToken : Token
    {
    }

    public class ClosedParenthesisToken : ParenthesisToken
    {
    }

    public class OpenParenthesisToken : ParenthesisToken
    {
    }

    public class NegationToken : Token
    {
    }
}
