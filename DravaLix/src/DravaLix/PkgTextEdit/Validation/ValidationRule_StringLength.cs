/*
 * WPF validation rule that fails when the text is shorter than Min or longer than Max, with both
 * bounds inclusive; a null value fails only if Min is above zero.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit.Validation
{
    class ValidationRule_StringLength : ValidationRule
    {
        public int Min { get; set; }
        /// <summary>
        /// Defaults to int.MaxValue, so only the minimum applies unless Max is set.
        /// </summary>
        public int Max { get; set; } = int.MaxValue;

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value != null)
            {
                string a = value.ToString();

                if (a.Length < Min)
                    return new ValidationResult(false, App.LoadString("ValidationRule_StringTooShort", Min));

                else if (a.Length > Max)
                    return new ValidationResult(false, App.LoadString("ValidationRule_StringTooLong", Max));
            }
            else if (Min > 0)
                return new ValidationResult(false, App.LoadString("ValidationRule_StringTooShort", Min));

            return new ValidationResult(true, "");
        }
    }
}
