/*
 * Rejects null and zero-length text alike. Only the length of ToString() is tested, so text made
 * only of spaces passes.
 */
using log4net;
using System.Globalization;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit.Validation
{
    class ValidationRule_NotEmpty : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                if (value.ToString().Length == 0)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                }
            }
            else
            {
                return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
            }
            return new ValidationResult(true, "");
        }
    }
}
