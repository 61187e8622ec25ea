/*
 * Accepts a condition only if it is non-empty and the BooleanLogicParser front end can take and
 * evaluate it. Any exception thrown along the way becomes the error text. A null value passes
 * unchecked.
 */
using log4net;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit.Validation
{
    public class ValidationRule_Condition : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                try
                {
                    var ConditionStr = value.ToString();
                    if (ConditionStr.Length == 0)
                    {
                        return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                    }

                    BooleanLogicParser.BooleanLogicParserFrontend parser = new BooleanLogicParser.BooleanLogicParserFrontend();
                    parser.SetExpression(ConditionStr);

                    // The evaluated result is discarded. Only whether parsing and evaluation throw
                    // matters.
                    bool dummy = parser.Simulate();
                }
                catch (Exception e)
                {
                    return new ValidationResult(false, e.Message);
                }
            }
            return new ValidationResult(true, "");
        }
    }
}
