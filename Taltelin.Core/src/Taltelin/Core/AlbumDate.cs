using System.Text.RegularExpressions;

namespace Taltelin.Core;

/// <summary>Reads the date an album folder name starts with.</summary>
public static partial class AlbumDate
{
    /// <summary>
    /// A year, optionally followed by a month and a day, separated by '-', '_', '.' or a space, and
    /// not followed by another digit: "2023-05-14 Trip", "2023-05", "2026 07 - Albufeira", "2019 Summer".
    /// </summary>
    [GeneratedRegex("^([0-9]{4})(?:[-_. ]([0-9]{2})(?:[-_. ]([0-9]{2}))?)?(?![0-9])")]
    private static partial Regex Leading();

    /// <summary>
    /// Null when the name starts with no year. A month or day out of range falls back to the first
    /// month or day, so "2019 25 jaar" is 1 January 2019.
    /// </summary>
    public static DateTime? Parse(string name)
    {
        var match = Leading().Match(name);
        var year = match.Success ? int.Parse(match.Groups[1].ValueSpan) : 0;
        if (year < 1) return null;
        var month = match.Groups[2].Success ? int.Parse(match.Groups[2].ValueSpan) : 1;
        if (month is < 1 or > 12) return new DateTime(year, 1, 1);
        var day = match.Groups[3].Success ? int.Parse(match.Groups[3].ValueSpan) : 1;
        return new DateTime(year, month, day >= 1 && day <= DateTime.DaysInMonth(year, month) ? day : 1);
    }
}
