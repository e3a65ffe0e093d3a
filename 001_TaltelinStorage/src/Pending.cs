// TEMPORARY: placeholders so the solution compiles while the real code is written. Must be deleted.
using System.Text.Json.Nodes;
using Taltelin.Core.Models;

namespace Taltelin.Storage;

public sealed partial class LibraryIndex
{
    private static LibrarySnapshot? Load(string databasePath, string libraryPath, CancellationToken token) => throw new NotImplementedException();
}

public sealed partial class LibraryScanner
{
    private LibrarySnapshot Scan(string root, IProgress<LibraryScanProgress>? progress, CancellationToken token, LibrarySnapshot? previous) => throw new NotImplementedException();
}

internal static partial class PhotoEditsJson
{
    internal static PhotoEditSettings Read(JsonNode? node) => throw new NotImplementedException();
}

public sealed partial class PhotoMetadataStore
{
    private static (byte[]? Original, JsonObject Root) Read(string path, CancellationToken token) => throw new NotImplementedException();
}

internal static class LocalLibraryFiles
{
    internal const string IndexName = "library.sqlite";
    internal static readonly string[] IndexNames = [IndexName, IndexName + "-wal", IndexName + "-shm"];
    internal static readonly string[] CacheNames = ["cache.sqlite", "cache.sqlite-wal", "cache.sqlite-shm", "cache.sqlite-journal"];
    internal static IDisposable GuardRoot(string root) => throw new NotImplementedException();
    internal static IDisposable? GuardFile(string path) => throw new NotImplementedException();
    internal static Deletion PrepareLibraryDeletion(string directory) => throw new NotImplementedException();
    internal static void DeleteCache(string directory, CancellationToken token) => throw new NotImplementedException();
    internal static void DeleteEmptyLibraryDirectories(string directory) => throw new NotImplementedException();
    internal sealed class Deletion : IDisposable { public void Delete() { } public void Dispose() { } }
}
