/*
 * Builds Dutch count phrases with nl-NL digit grouping, using the singular form only when the
 * count is exactly 1.
 */
using System.Globalization;

namespace Taltelin.App.ViewModels;

internal static class PhotoCountText
{
    public static string Number(int count) => count.ToString("N0", CultureInfo.GetCultureInfo("nl-NL"));
    public static string Photos(int count) => Number(count) + " " + (count == 1 ? "foto" : "foto's");

    /// <summary>
    /// For example, (3, 1) gives "3 foto's · ★ 1 favoriet".
    /// </summary>
    public static string Summary(int total, int favorites, bool includeFavoriteIcon = true)
        => $"{Photos(total)} · {(includeFavoriteIcon ? "★ " : "")}{Number(favorites)} {(favorites == 1 ? "favoriet" : "favorieten")}";
}
