namespace Taltelin.Storage;

/// <summary>
/// The local data of one registered library: its index and its thumbnail cache, kept in the
/// application folder and never beside the photos.
/// </summary>
public sealed record LocalLibraryStorage(string Id, string LibraryPath, string DirectoryPath)
{
    public string ThumbnailsPath => Path.Combine(DirectoryPath, "Thumbnails");
    public string DatabasePath => Path.Combine(DirectoryPath, LocalLibraryFiles.IndexName);
}

/// <summary>Bytes on disk of a library's index and thumbnail cache; null when they cannot be read.</summary>
public sealed record LocalLibraryUsage(LocalLibraryStorage Storage, long? IndexBytes, long? ThumbnailBytes);
