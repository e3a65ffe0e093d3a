using System.Globalization;
using System.IO;
using Taltelin.Storage;

namespace Taltelin.App.ViewModels;

/// <summary>
/// One registered library with the size of its local index and thumbnail cache.
/// </summary>
public sealed class LibraryEntryViewModel
{
    private static readonly CultureInfo culture = CultureInfo.GetCultureInfo("nl-NL");
    private readonly bool isOpen;

    public LibraryEntryViewModel(LocalLibraryStorage storage, bool isOpen, bool isLastUsed, long? indexBytes, long? thumbnailBytes)
    {
        Storage = storage;
        this.isOpen = isOpen;
        IsLastUsed = isLastUsed;
        Name = GetName(storage.LibraryPath);
        // Null means the size could not be read.
        UsageLabel = "Index " + (indexBytes is { } index ? FormatBytes(index) : "onbekend")
            + " · Miniaturen " + (thumbnailBytes is { } thumbnails ? FormatBytes(thumbnails) : "onbekend");
    }

    public LocalLibraryStorage Storage { get; }
    public string Name { get; }
    public string FolderPath => Storage.LibraryPath;
    public bool IsLastUsed { get; }
    public string UsageLabel { get; }
    public string StatusLabel => isOpen ? "Geopend" : IsLastUsed ? "Laatst gebruikt" : "";

    /// <summary>
    /// The open library's cache and registration are in use, so MainViewModel refuses to touch them.
    /// </summary>
    public bool CanManageLocalData => !isOpen;

    /// <summary>
    /// The last folder name, so "C:\testfotos\" gives "testfotos"; a drive root gives the root itself.
    /// </summary>
    public static string GetName(string libraryPath)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(libraryPath);
        var name = Path.GetFileName(trimmed);
        return name.Length > 0 ? name : trimmed;
    }

    /// <summary>
    /// Binary units with Dutch decimals, e.g. 1536 gives "1,5 kB" and 5242880 gives "5 MB".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = ["kB", "MB", "GB", "TB"];
        if (bytes < 1024)
            return bytes.ToString(culture) + (bytes == 1 ? " byte" : " bytes");
        double value = bytes;
        var unit = -1;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString(value < 10 ? "0.#" : "0", culture) + " " + units[unit];
    }
}
