using System;
using System.Collections.Generic;
using System.Globalization;

namespace BooleanLogicParser
{
    /// <summary>
    /// Splits a condition string into tokens for the Evaluator and the Parser.
    ///
    /// Recognised: true/false (any case); and: &amp;, &amp;&amp;, and; or: |, ||, or; negation: !, not;
    /// parentheses; comparators ==, =, !=, &lt;&gt;, &gt;, &lt;, &gt;=, &lt;=; numbers with an
    /// optional sign and a decimal point; variables such as din3, gsig1, counter, #cycles or
    /// pos1.x (stored lower case, as program memory keeps its names).
    /// </summary>
    public class Tokenizer
    {
        private readonly string m_Text;

        public Tokenizer(string text)
        {
            m_Text = text ?? "";
        }

        /// <summary>
        /// The whole token list at once; it is a list, so the Evaluator and the Parser can reset
        /// their enumerators over it.
        /// </summary>
        public List<Token> Tokenize()
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            int n = m_Text.Length;
            while (i < n)
            {
                char c = m_Text[i];
                char next = (i + 1 < n) ? m_Text[i + 1] : '\0';
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '(')
                {
                    tokens.Add(new OpenParenthesisToken());
                    i++;
                }
                else if (c == ')')
                {
                    tokens.Add(new ClosedParenthesisToken());
                    i++;
                }
                else if (c == '&')
                {
                    tokens.Add(new AndToken());
                    i += (next == '&') ? 2 : 1;
                }
                else if (c == '|')
                {
                    tokens.Add(new OrToken());
                    i += (next == '|') ? 2 : 1;
                }
                else if (c == '!')
                {
                    if (next == '=')
                    {
                        tokens.Add(new NotEqualToken());
                        i += 2;
                    }
                    else
                    {
                        tokens.Add(new NegationToken());
                        i++;
                    }
                }
                else if (c == '=')
                {
                    tokens.Add(new EqualToken());
                    i += (next == '=') ? 2 : 1;
                }
                else if (c == '<')
                {
                    if (next == '=')
                    {
                        tokens.Add(new SmallerEqualToken());
                        i += 2;
                    }
                    else if (next == '>')
                    {
                        tokens.Add(new NotEqualToken());
                        i += 2;
                    }
                    else
                    {
                        tokens.Add(new SmallerToken());
                        i++;
                    }
                }
                else if (c == '>')
                {
                    if (next == '=')
                    {
                        tokens.Add(new BiggerEqualToken());
                        i += 2;
                    }
                    else
                    {
                        tokens.Add(new BiggerToken());
                        i++;
                    }
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(next))
                    || ((c == '-' || c == '+') && (char.IsDigit(next) || next == '.') && SignAllowed(tokens)))
                {
                    int start = i;
                    i++;
                    while (i < n && (char.IsDigit(m_Text[i]) || m_Text[i] == '.'))
                    {
                        i++;
                    }
                    string number = m_Text.Substring(start, i - start);
                    float value;
                    if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        throw new Exception("Invalid number '" + number + "' in condition");
                    }
                    tokens.Add(new NumberToken { numberValue = value });
                }
                else if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    int start = i;
                    i++;
                    while (i < n && (char.IsLetterOrDigit(m_Text[i]) || m_Text[i] == '_' || m_Text[i] == '#' || m_Text[i] == '.'))
                    {
                        i++;
                    }
                    string word = m_Text.Substring(start, i - start).ToLowerInvariant();
                    if (word == "true")
                        tokens.Add(new TrueToken());
                    else if (word == "false")
                        tokens.Add(new FalseToken());
                    else if (word == "and")
                        tokens.Add(new AndToken());
                    else if (word == "or")
                        tokens.Add(new OrToken());
                    else if (word == "not")
                        tokens.Add(new NegationToken());
                    else
                        tokens.Add(new VariableToken { varName = word });
                }
                else
                {
                    throw new Exception("Unexpected character '" + c + "' in condition at position " + (i + 1).ToString());
                }
            }
            return tokens;
        }

        /// <summary>
        /// A sign belongs to a number only where an operand is expected: at the start, after an
        /// operator, a comparator, a negation or an opening parenthesis.
        /// </summary>
        private static bool SignAllowed(List<Token> tokens)
        {
            if (tokens.Count == 0) return true;
            Token last = tokens[tokens.Count - 1];
            return last is OperandToken || last is ComparatorToken || last is NegationToken || last is OpenParenthesisToken;
        }
    }
}
