namespace Taltelin.Storage;

/// <summary>
/// The files Taltelin keeps per library in the application folder, and the guards that keep them
/// from being changed by another process while they are replaced or deleted.
/// </summary>
internal static class LocalLibraryFiles
{
    internal const string IndexName = "library.sqlite";
    internal static readonly string[] IndexNames = [IndexName, IndexName + "-wal", IndexName + "-shm"];
    internal static readonly string[] CacheNames = ["cache.sqlite", "cache.sqlite-wal", "cache.sqlite-shm", "cache.sqlite-journal"];

    /// <summary>
    /// An open lock file in the application folder keeps the folder from being moved or removed.
    /// Holders share it, so calls in this process can overlap.
    /// </summary>
    internal static IDisposable GuardRoot(string root) =>
        new FileStream(Path.Combine(root, "libraries.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

    /// <summary>Others may read the file but not change it while the guard is held. Null when it is missing.</summary>
    internal static IDisposable? GuardFile(string path)
    {
        try { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Opens exactly the index files and the thumbnail cache files of a library, refusing links, and
    /// holds them so that only Delete can remove them.
    /// </summary>
    internal static Deletion PrepareLibraryDeletion(string directory)
    {
        var thumbnails = Path.Combine(directory, "Thumbnails");
        var deletion = new Deletion();
        try
        {
            RejectLink(directory);
            RejectLink(thumbnails);
            foreach (var path in IndexNames.Select(name => Path.Combine(directory, name))
                         .Concat(CacheNames.Select(name => Path.Combine(thumbnails, name))))
            {
                RejectLink(path);
                try { deletion.Files.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete)); }
                catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { }
            }
            return deletion;
        }
        catch
        {
            deletion.Dispose();
            throw;
        }
    }

    internal static void DeleteCache(string directory, CancellationToken token)
    {
        // A missing Thumbnails folder holds no cache.
        if (!Directory.Exists(directory)) return;
        foreach (var name in CacheNames)
        {
            token.ThrowIfCancellationRequested();
            File.Delete(Path.Combine(directory, name));
        }
    }

    /// <summary>Removes the Thumbnails folder and then the library folder, each only when empty.</summary>
    internal static void DeleteEmptyLibraryDirectories(string directory)
    {
        foreach (var folder in new[] { Path.Combine(directory, "Thumbnails"), directory })
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }

    private static void RejectLink(string path)
    {
        try
        {
            if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("De lokale bibliotheekgegevens bevatten een verwijzing. Verwijderen is geweigerd.");
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { }
    }

    internal sealed class Deletion : IDisposable
    {
        internal List<FileStream> Files { get; } = [];

        public void Delete()
        {
            foreach (var file in Files) File.Delete(file.Name);
        }

        public void Dispose()
        {
            foreach (var file in Files) file.Dispose();
        }
    }
}
