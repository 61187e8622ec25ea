/*
 * WPF validation rule for a bare variable name: it must be non-empty, contain no whitespace and
 * use only ASCII letters, digits, underscore, hyphen or hash. A null value passes, and the checks
 * stop at the first failure.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit.Validation
{
    class ValidationRule_VariableName : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value != null)
            {
                string a = value.ToString();

                if (a.Length == 0)
                    return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                else if (a.Any(ch => char.IsWhiteSpace(ch)))
                    return new ValidationResult(false, App.LoadString("ValidationRule_SpaceNotAllowed"));
                else if (a.Any(ch => !IsValidCharacter(ch)))
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidCharacter"));
            }
            return new ValidationResult(true, "");
        }

        private bool IsValidCharacter(char ch)
        {
            // Unlike the argument rule, a dot is not allowed here; the ch < 128 test excludes
            // non-ASCII letters that char.IsLetterOrDigit would accept.
            return ((ch < 128) && (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '#'));
        }

    }
}
