using System.Windows.Media.Imaging;

namespace Taltelin.App.Services;

/// <summary>Een precache-item met vervaltijd en optionele bronversie.</summary>
internal sealed record ImageCacheEntry(BitmapSource Image, DateTimeOffset ExpiresAt, string? Version = null)
{
   /// <summary>
   /// Fixed at thirty seconds; the record does not compute ExpiresAt itself.
   /// </summary>
   internal static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);
}
