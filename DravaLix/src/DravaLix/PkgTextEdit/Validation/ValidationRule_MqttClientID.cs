/*
 * Accepts a client identifier of 1 to 23 characters made only of ASCII letters and digits. A null
 * value passes unchecked. Length is tested before content, so an overlong string reports the
 * length error even when it also contains bad characters.
 */
using log4net;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit.Validation
{
    class ValidationRule_MqttClientID : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                var s = value.ToString();
                if (s.Length == 0)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                }
                if (s.Length > 23)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_MqttClientIdTooLong"));
                }
                if (!s.All(ch => IsValidCharacter(ch)))
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidCharacter"));
                }
            }
            return new ValidationResult(true, "");
        }

        private bool IsValidCharacter(char ch)
        {
            // The ch < 128 bound keeps Char.IsLetterOrDigit from admitting non-ASCII letters such
            // as 'é'.
            return (ch < 128) && Char.IsLetterOrDigit(ch);
        }
    }
}
