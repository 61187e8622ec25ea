/*
 * Validates a dotted IPv4 address, optionally followed by a /prefix when AllowNetmask is set. The
 * text must split into exactly four dot parts, each an invariant-culture integer from 0 to 255. A
 * prefix, if present, must be from 0 to 31. AllowEmpty, true by default, decides whether null or
 * empty text passes.
 */
using log4net;
using System;
using System.Globalization;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit.Validation
{
    class ValidationRule_IPAddress : ValidationRule
    {
        public bool AllowEmpty { get; set; } = true;
        public bool AllowNetmask { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                var ip = value.ToString();
                if (ip.Length == 0)
                {
                    if (AllowEmpty)
                    {
                        return new ValidationResult(true, "");
                    }
                    return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                }
                string[] octets = ip.Split('.');
                if (octets.Length != 4)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidIP"));
                }
                string[] lastOctet = octets[3].Split('/');
                // NumberStyles.Integer also accepts a leading sign and surrounding whitespace, so
                // " 10" counts as 10. The range test then rejects negative values.
                bool success1 = Int32.TryParse(octets[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int a);
                bool success2 = Int32.TryParse(octets[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int b);
                bool success3 = Int32.TryParse(octets[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int c);
                bool success4 = Int32.TryParse(lastOctet[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int d);
                bool defaultValue = success1 && success2 && success3 && success4
                    && (0 <= a && a <= 255)
                    && (0 <= b && b <= 255)
                    && (0 <= c && c <= 255)
                    && (0 <= d && d <= 255);
                // A slash is rejected outright unless AllowNetmask is set, so the prefix check
                // below only runs for permitted masks.
                if (!defaultValue || lastOctet.Length > 2 || (!AllowNetmask && lastOctet.Length > 1))
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidIP"));
                }
                if (lastOctet.Length > 1)
                {
                    bool success = Int32.TryParse(lastOctet[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int net);
                    if (!success || net < 0 || net > 31)
                    {
                        return new ValidationResult(false, App.LoadString("ValidationRule_InvalidIPNetmask"));
                    }
                }
            }
            else
            {
                if (!AllowEmpty)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                }
            }
            return new ValidationResult(true, "");
        }
    }
}
