/*
 * Validates a program file path. Empty text passes only when AllowEmpty is set, which is false by
 * default. Otherwise the path must contain no whitespace and only ASCII characters other than : *
 * " < > |, and must not start with a slash or backslash. A null value passes. The checks run in
 * that order, each with its own message.
 */
using log4net;
using System;
using System.Linq;
using System.Globalization;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit.Validation
{
    class ValidationRule_ProgramFile : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                string s = value.ToString();
                if (s.Length == 0)
                {
                    if (AllowEmpty)
                    {
                        return new ValidationResult(true, "");
                    }
                    return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                }
                // Spaces pass IsValidCharacter, so this earlier check is what rejects them, and it
                // gives them a message of their own.
                if (s.Any(ch => Char.IsWhiteSpace(ch)))
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_SpaceNotAllowed"));
                }
                if (s.Any(ch => !IsValidCharacter(ch)))
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidCharacter"));
                }
                if (s.Length >= 1)
                {
                    if (s[0] == '/' || s[0] == '\\')
                    {
                        return new ValidationResult(false, App.LoadString("ValidationRule_SlashAtStartOfPath"));
                    }
                }
            }

            return new ValidationResult(true, "");
        }

        private bool IsValidCharacter(char ch)
        {
            // Excluding ':' also rules out drive-letter paths such as "C:x".
            return (ch < 128) && (ch != ':') && (ch != '*') && (ch != '\"') && (ch != '<') && (ch != '>') && (ch != '|');
        }

        public bool AllowEmpty { get; set; }
    }
}
