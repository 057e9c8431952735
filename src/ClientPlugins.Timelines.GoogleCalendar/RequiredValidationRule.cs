/*
 * A WPF validation rule that fails a bound value whose text is empty and passes everything else.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            object obj = value;
            // Null is turned into an empty string, so ToString cannot throw and null fails just
            // like empty input.
            if (value == null)
                obj = string.Empty;
            ValidationResult validationResult = new ValidationResult(true, null);
            // Only a length of zero fails, so a value made only of spaces still passes.
            if (obj.ToString().Length == 0)
                validationResult = new ValidationResult(false, StringLookup.Lookup(25927));
            return validationResult;
        }
    }
}
