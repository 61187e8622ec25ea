/*
 * WPF validation rule for a variable reference that may carry one component suffix after a dot.
 * Checks run in a fixed order and the first failure picks the message: empty, whitespace, a
 * character other than ASCII letters, digits, _ - # or a dot, then dot placement, then the suffix
 * itself.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit.Validation
{
    class ValidationRule_VariableArgument : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value != null)
            {
                // check for invalid component
                string a = value.ToString();
                // Counted before the checks because more than one dot is rejected below.
                int dotCount = 0;
                foreach (char c in a)
                {
                    if (c == '.')
                        dotCount++;

                }

                if (a.Length == 0)
                    return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                else if (a.Any(ch => char.IsWhiteSpace(ch)))
                    return new ValidationResult(false, App.LoadString("ValidationRule_SpaceNotAllowed"));
                else if (a.Any(ch => !IsValidCharacter(ch)))
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidCharacter"));
                else if (a[0] == '.' || a[a.Length - 1] == '.' || dotCount>1)
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidComponent"));
                
                
                else if (a.Contains('.'))
                {
                    
                    string[] splitted = a.Split('.');
                    // With exactly one inner dot, Split yields two parts; the suffix is
                    // lower-cased so that "P1.X" matches "x".
                    splitted[1] = splitted[1].ToLower();
                    // Accepted suffixes are x, y, z, a, b, c, a1 to a6 and e1 to e3; the part
                    // before the dot gets no further check here.
                    if (splitted[1] != "x" && splitted[1] != "y" && splitted[1] != "z" && splitted[1] != "a" && splitted[1] != "b" && splitted[1] != "c" && splitted[1] != "a1" && splitted[1] != "a2" && splitted[1] != "a3" && splitted[1] != "a4" && splitted[1] != "a5" && splitted[1] != "a6" && splitted[1] != "e1" && splitted[1] != "e2" && splitted[1] != "e3")
                        return new ValidationResult(false, App.LoadString("ValidationRule_InvalidComponent"));
                }
            }
            return new ValidationResult(true, "");
        }

        private bool IsValidCharacter(char ch)
        {
            return ((ch < 128) && (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '#' || ch == '.'));
        }


    }
}
