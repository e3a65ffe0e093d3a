using System.Globalization;
using System.Windows.Controls;

namespace Taltelin.App.Views;

/// <summary>
/// Accepts only a positive whole number written in digits.
/// </summary>
public sealed class PositiveIntegerRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo) =>
        int.TryParse(value as string, NumberStyles.None, cultureInfo, out int number) && number > 0
            ? ValidationResult.ValidResult
            : new ValidationResult(false, "Vul een positief geheel getal in.");
}
