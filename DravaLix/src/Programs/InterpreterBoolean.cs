/*
 * Keeps a boolean condition in two spellings and evaluates it against robot signals; in the
 * original spelling every integer word is one lower than in the user spelling. SetExpressionOrig
 * and SetExpressionUser each split their input on single spaces, store the words in exprParts, and
 * build the other spelling by shifting each integer word by one. EvaluateExpressionLocal reads a
 * digital input for a one-word expression, or compares a variable with a number for a three-word
 * one. EvaluateExpressionGlobal reads a global signal. A setter must run before either evaluation,
 * because both read the stored spelling, word count and parts.
 */
using System;
using DataTypes;
using System.Windows.Controls;
using System.Globalization;


namespace Programs
{
    /// <summary>
    /// Interpreter Commandset
    /// </summary>
    public class InterpreterBoolean : Command
    {
        /// <summary>
        /// Spelling with the lower numbers; both evaluate methods parse it as the signal index.
        /// </summary>
        private string originalExpression;
        private int nrOfWords;
        private string userExpression = "";
        /// <summary>
        /// Words of the last expression that was set, holding original-spelling numbers after
        /// either setter. Only the first nrOfWords entries belong to the current expression.
        /// </summary>
        private string[] exprParts = new string[100];

        /// <summary>
        /// Constructor
        /// </summary>
        public InterpreterBoolean()
        {
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~InterpreterBoolean()
        {
        }

        public override void ReadXML(System.Xml.XmlTextReader reader, bool silent)
        {
        }

        public override bool WriteToXml(System.Xml.XmlTextWriter writer)
        {
            return false;
        }
        public void SetExpressionOrig(string expr)
        {
            originalExpression = expr;
            userExpression = "";
            // Split expression and add to parts, correcting numbers
            string[] parts = expr.Split(' ');
            nrOfWords = parts.Length;
            for (int k = 0; k < nrOfWords; k++)
            {
                exprParts[k] = parts[k];
            }
            // Example: "3 == 5" gives the user spelling "4 == 6", while exprParts keeps 3 and 5;
            // words that are not integers pass through unchanged.
            for (int k = 0; k < nrOfWords; k++)
            {
                int i;
                if (Int32.TryParse(exprParts[k], out i))
                {
                    i++;
                    userExpression += " ";
                    userExpression += i.ToString();
                }
                else
                {
                    userExpression += " ";
                    userExpression += exprParts[k];
                }
            }
            // Every word was added with a space in front, so this only drops the space before the
            // first word.
            userExpression = userExpression.TrimStart(' ');

        }
        public void SetExpressionUser(string expr)
        {
            expr = expr.TrimStart(' ');
            userExpression = expr;
            originalExpression = "";
            // Split expression and add to parts, correcting numbers
            string[] parts = expr.Split(' ');
            // Only leading spaces were trimmed, so a double space inside still yields an empty
            // word that counts here; "1  2" has three words.
            nrOfWords = parts.Length;
            for (int k = 0; k < nrOfWords; k++)
            {
                exprParts[k] = parts[k];
            }
            for (int k = 0; k < nrOfWords; k++)
            {
                int i;
                if (Int32.TryParse(exprParts[k], out i))
                {
                    i--;
                    originalExpression += " ";
                    originalExpression += i.ToString();
                    // The stored part is rewritten to the lowered number, so user "x == 6" leaves
                    // "5" in exprParts[2] for evaluation.
                    exprParts[k] = i.ToString();
                }
                else
                {
                    originalExpression += " ";
                    originalExpression += exprParts[k];
                }
            }
            originalExpression = originalExpression.TrimStart(' ');

        }
        public string GetExpressionOrig()
        {
            return originalExpression;
        }
        public string GetExpressionUser()
        {
            return userExpression;
        }
        public bool EvaluateExpressionLocal(RobotState rs)
        {
            // A single word is an input index in original numbering. A word that is not an integer
            // throws from int.Parse, and an index outside digitalIn throws as well.
            if (nrOfWords == 1)
            {
                int sig = int.Parse(originalExpression, CultureInfo.InvariantCulture);
                return rs.digitalIn[sig];
            }
            else if (nrOfWords == 3)
            {
                // Three words are read as value, operator and target; the middle word is not
                // examined, and only equality yields true.
                double actVal = GetVariableNumberValue(exprParts[0]);
                int targetVal = int.Parse(exprParts[2], CultureInfo.InvariantCulture);
                if (actVal == targetVal) return true;

            }
            // Any other word count gives false.
            return false;
        }

        public bool EvaluateExpressionGlobal(RobotState rs)
        {
            // Parses with the current culture, unlike the local check, and needs the whole
            // original spelling to be one integer.
            int sig = int.Parse(originalExpression);
            return GlobalSignalsSingleton.Instance.GetSignalState(sig);
        }
    }

}
