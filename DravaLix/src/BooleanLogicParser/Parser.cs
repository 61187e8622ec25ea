/*
 * Recursive-descent evaluator for a list of boolean tokens. The constructor validates the list in
 * two passes, an adjacency check and a parenthesis balance count, then repositions on the first
 * token. Parse evaluates terms strictly left to right with no precedence between AND and OR.
 * ParseBoolean reads one term and recurses into Parse for parenthesised groups. Parse returns at
 * the first token that is not an operator, which leaves the closing parenthesis for the
 * ParseBoolean that opened the group.
 */
using DravaLix;
using System;
using System.Collections.Generic;

namespace BooleanLogicParser
{
    public class Parser
    {
        private readonly IEnumerator<Token> _tokens;

        public Parser(IEnumerable<Token> tokens)
        {
            _tokens = tokens.GetEnumerator();

            // Look if there is a syntax error
            bool lastWasVariable = false;
            bool lastWasClosing = false;
            while (_tokens.MoveNext())
            {
                // Nested parentheses may close together: ")" after ")" is allowed.
                if (_tokens.Current is ComparatorToken || (_tokens.Current is ClosedParenthesisToken && !lastWasClosing))
                {
                    if (lastWasVariable)
                    {
                        throw new Exception(App.LoadString("Parser_SyntaxError"));
                    }
                }
                // After a comparator, negation or closing parenthesis, a following comparator or a
                // ")" not directly after ")" throws. For example, "! )" fails while "))" passes.
                if (_tokens.Current is ComparatorToken
                    || _tokens.Current is NegationToken
                    || _tokens.Current is ClosedParenthesisToken)
                {
                    lastWasVariable = true;
                }
                else
                {
                    lastWasVariable = false;
                }
                lastWasClosing = _tokens.Current is ClosedParenthesisToken;
            }

            // Look if the parentheses are balanced
            _tokens.Reset();
            // The running count must never go negative, so ") (" throws even though its totals
            // balance.
            int numOfParenthesis = 0;
            while (_tokens.MoveNext())
            {
                if (_tokens.Current is OpenParenthesisToken)
                    numOfParenthesis++;
                if (_tokens.Current is ClosedParenthesisToken)
                    numOfParenthesis--;
                if (numOfParenthesis < 0)
                {
                    throw new Exception(App.LoadString("Parser_MissingLeftParenthesis"));
                }
            }
            if (numOfParenthesis > 0)
            {
                throw new Exception(App.LoadString("Parser_MissingRightParenthesis"));
            }

            // Repositions on the first token for Parse. An empty list leaves Current null, and
            // Parse then throws the empty-expression error.
            _tokens.Reset();
            _tokens.MoveNext();
        }

        public bool Parse()
        {
            // The loop body always returns, so this works as an emptiness check.
            while (_tokens.Current != null)
            {
                // A leading negation covers only the first term: "! a & b" means (!a) & b.
                bool negate = _tokens.Current is NegationToken;
                if (negate)
                {
                    _tokens.MoveNext();
                }

                bool result = ParseBoolean();

                if (negate)
                {
                    result = !result;
                }

                // No precedence: "true | false & false" gives (true | false) & false = false.
                while (_tokens.Current is OperandToken)
                {
                    Token operand = _tokens.Current;

                    // MoveNext returning false means the operator was the last token.
                    if (!_tokens.MoveNext())
                        throw new Exception(App.LoadString("Parser_MissingExpression"));

                    bool operandResult = ParseBoolean();

                    if (operand is AndToken)
                        result &= operandResult;
                    else
                        result |= operandResult;
                }

                return result;
            }
            throw new Exception(App.LoadString("Parser_EmptyExpression"));
        }

        private bool ParseBoolean()
        {
            // BooleanValueToken covers both the true and the false token.
            if (_tokens.Current is BooleanValueToken)
            {
                Token token = _tokens.Current;
                _tokens.MoveNext();
                if (token is TrueToken)
                    return true;
                else
                    return false;
            }
            else if (_tokens.Current is OpenParenthesisToken)
            {
                _tokens.MoveNext();

                // The nested Parse returns when it meets ")", because that is not an OperandToken.
                bool result = Parse();

                if (!(_tokens.Current is ClosedParenthesisToken))
                    throw new Exception(App.LoadString("Parser_ExpectedClosingParenthesis"));
                _tokens.MoveNext();

                return result;
            }
            else if (_tokens.Current is ClosedParenthesisToken)
            {
                throw new Exception(App.LoadString("Parser_UnexpectedClosingParenthesis"));
            }
            else if (_tokens.Current is NegationToken)
            {
                // Negation covers only the next operand here too, so the chain stays left to right.
                _tokens.MoveNext();
                return !ParseBoolean();
            }
            else if (_tokens.Current is OperandToken)
            {
                // Two operators in a row ("a & | b") would recurse without end.
                throw new Exception(App.LoadString("Parser_MissingExpression"));
            }
            else if (_tokens.Current == null)
                return Parse();
            else
                throw new Exception(App.LoadString("Parser_SyntaxError"));
        }
    }
}
