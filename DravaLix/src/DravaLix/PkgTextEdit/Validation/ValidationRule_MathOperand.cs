/*
 * Accepts an operand that is either a number, parsed as an invariant-culture float, or whatever
 * ValidationRule_VariableArgument accepts. Empty text fails and a null value passes.
 */
using BooleanLogicParser;
using log4net;
using System.Globalization;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit.Validation
{
    class ValidationRule_MathOperand : ValidationRule
    {
        private readonly ValidationRule_VariableArgument Rule_VariableName = new ValidationRule_VariableArgument();

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                string s = value.ToString();
                if (s.Length == 0)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                }
                // With the invariant culture, "1.5" and "2e3" are numbers, while "1,5" falls
                // through to the variable rule.
                var valid_float = float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f);
                if (!valid_float)
                {
                    return Rule_VariableName.Validate(s, cultureInfo);
                }
            }
            return new ValidationResult(true, "");
        }
    }
}
