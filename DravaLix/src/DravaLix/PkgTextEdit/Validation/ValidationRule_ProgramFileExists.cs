/*
 * WPF validation rule that accepts a text only if it names an existing file in the Programs folder
 * under the Blackboard data directory. An empty text passes only when AllowEmpty is set, and a
 * null value always passes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit.Validation
{
    class ValidationRule_ProgramFileExists : ValidationRule
    {
        public bool AllowEmpty { get; set; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value != null)
            {
                {
                    string a = value.ToString();
                    // The path is built by plain concatenation with a backslash, so the entered
                    // text is taken relative to the Programs folder.
                    string f = DataTypes.Blackboard.Instance.DataDirectory + @"\Programs\" + a;

                    if (a.Length == 0)
                    {
                        if (AllowEmpty) 
                            return new ValidationResult(true, "");
                        else
                            return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                    }
                    else if (!File.Exists(f))
                        return new ValidationResult(false, App.LoadString("ValidationRule_ProgramNotExist"));
                }
            }
         
            return new ValidationResult(true, "");
        }
    }
}
