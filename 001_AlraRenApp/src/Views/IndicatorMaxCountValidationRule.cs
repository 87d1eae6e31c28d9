/*
 * Accepts only whole numbers from 1 to 10,000, with separate messages for unparseable input and
 * out-of-range input.
 */
using System.Globalization;
using System.Windows.Controls;

namespace AlraRen.App.Views;

public sealed class IndicatorMaxCountValidationRule : ValidationRule
{
    public override System.Windows.Controls.ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        // Surrounding spaces are trimmed first: " 250 " passes, while "1.5" or a blank fails
        // parsing and "0" fails the range check.
        if (!int.TryParse(System.Convert.ToString(value, cultureInfo)?.Trim(), NumberStyles.Integer, cultureInfo, out var parsed))
        {
            return new System.Windows.Controls.ValidationResult(false, "Max count must be a whole number from 1 to 10,000.");
        }

        return parsed is >= 1 and <= 10000
            ? System.Windows.Controls.ValidationResult.ValidResult
            : new System.Windows.Controls.ValidationResult(false, "Max count must be between 1 and 10,000.");
    }
}
