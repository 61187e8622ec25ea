/*
 * Checks an e-mail address by constructing a System.Net.Mail.MailAddress from it. An exception of
 * any kind from the constructor turns into the invalid e-mail message. Empty text fails, while a
 * null value passes.
 */
using log4net;
using System.Globalization;
using System.Net.Mail;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit.Validation
{
    class ValidationRule_EmailAddress : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                var strAdress = value.ToString();
                if ((strAdress == null) || (strAdress.Length == 0))
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                }
                try
                {
                    // The instance is built only to see whether construction throws, and is then
                    // dropped.
                    MailAddress mailAddress = new MailAddress(strAdress);
                }
                catch
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidEmail"));
                }
            }
            return new ValidationResult(true, "");
        }
    }
}
