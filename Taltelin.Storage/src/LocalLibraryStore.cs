/*
 * Keeps a JSON registry of photo library paths under a per-user application directory and gives
 * each library a storage folder named after a hash of its normalized path. One process-wide
 * semaphore serializes every registry read and write. Registry writes go to a uniquely named
 * temporary file that then replaces the registry. Clearing a cache or removing a library first
 * checks the requested location against the registry and refuses any folder that overlaps a
 * registered library path.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

namespace Taltelin.Storage;

public sealed class LocalLibraryStore
{
    /// <summary>
    /// Static, so instances with different roots still share one lock.
    /// </summary>
    private static readonly SemaphoreSlim gate = new(1, 1);
    private readonly string root;
    public LocalLibraryStore(string? applicationDirectory = null) =>
        root = Path.GetFullPath(applicationDirectory ?? DefaultApplicationDirectory);
    public static string DefaultApplicationDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Taltelin");
    private string RegistryPath => Path.Combine(root, "libraries.json");
    /// <summary>
    /// Returns 64 lowercase hex characters from a SHA-256 hash, so "C:\Photos\" and "c:\photos"
    /// give the same id. Null, blank or relative paths throw ArgumentException.
    /// </summary>
    public static string Identify(string libraryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(libraryPath);
        if (!Path.IsPathFullyQualified(libraryPath)) throw new ArgumentException("Een volledig bibliotheekpad is vereist.", nameof(libraryPath));
        // GetFullPath collapses "." and ".." segments, and trailing separators and letter case are
        // removed before hashing.
        var normalized = Path.GetFullPath(libraryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    public async Task<LocalLibraryStorage> RegisterAsync(string libraryPath)
    {
        var id = Identify(libraryPath);
        return await Task.Run(async () =>
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var registrations = ReadRegistry();
                // An existing entry is reused with its stored path spelling, so registering again
                // adds no duplicate.
                var registration = registrations.Find(item => item.Id == id) ?? new(id, libraryPath, Path.Combine("Libraries", id));
                var location = Location(registration);
                // This creates the library folder and its Thumbnails subfolder before the registry
                // is written, so the folders exist even if that write fails.
                Directory.CreateDirectory(location.ThumbnailsPath);
                if (!registrations.Contains(registration))
                {
                    registrations.Add(registration);
                    Directory.CreateDirectory(root);
                    var temporaryPath = $"{RegistryPath}.tmp-{Guid.NewGuid():N}";
                    try
                    {
                        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(registrations, new JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(false);
                        // The overwrite replaces the registry in one step. If the write or move
                        // fails, the old registry stays and the finally removes the leftover
                        // temporary file.
                        File.Move(temporaryPath, RegistryPath, true);
                    }
                    finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                }
                return location;
            }
            finally { gate.Release(); }
        }).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<LocalLibraryStorage>> ListAsync() => await Task.Run<IReadOnlyList<LocalLibraryStorage>>(async () =>
    {
        await gate.WaitAsync().ConfigureAwait(false);
        // ToArray runs the projection while the lock is still held.
        try { return ReadRegistry().Select(Location).ToArray(); }
        finally { gate.Release(); }
    }).ConfigureAwait(false);

    public async Task<IReadOnlyList<LocalLibraryUsage>> ListWithUsageAsync()
    {
        var libraries = await ListAsync().ConfigureAwait(false);
        // Sizes are measured after the lock is released. A missing directory counts as 0 bytes, an
        // I/O or access error gives null, and a missing file adds 0.
        return await Task.Run(() => libraries.Select(library => new LocalLibraryUsage(
            library,
            Measure(() => LocalLibraryFiles.IndexNames.Sum(name => FileBytes(Path.Combine(library.DirectoryPath, name)))),
            Measure(() => LocalLibraryFiles.CacheNames.Sum(name => FileBytes(Path.Combine(library.ThumbnailsPath, name)))))).ToArray()).ConfigureAwait(false);
    }

    public Task ClearThumbnailCacheAsync(LocalLibraryStorage library, CancellationToken token = default) => Task.Run(async () =>
    {
        using var rootGuard = LocalLibraryFiles.GuardRoot(root);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var registrations = ReadRegistry();
            // With cacheOnly the returned directory is already the Thumbnails folder, so
            // cache.sqlite here is the same file RemoveAsync names explicitly.
            var directory = ValidateLocation(library, registrations, cacheOnly: true);
            await ThumbnailCacheLifetime.For(Path.Combine(directory, "cache.sqlite")).MaintainAsync(() =>
            {
                LocalLibraryFiles.DeleteCache(directory, token);
            }, token, false).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }, token);

    /// <summary>
    /// Prepares the deletion, then writes the shortened registry to a flushed temporary file. After
    /// one last cancellation check it deletes files and then swaps the registry in. Any failure
    /// before the move leaves the old registry and its entry intact.
    /// </summary>
    public Task RemoveAsync(LocalLibraryStorage library, CancellationToken token = default) => Task.Run(async () =>
    {
        using var rootGuard = LocalLibraryFiles.GuardRoot(root);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var registrations = ReadRegistry();
            var directory = ValidateLocation(library, registrations, cacheOnly: false);
            await ThumbnailCacheLifetime.For(Path.Combine(directory, "Thumbnails", "cache.sqlite")).MaintainAsync(() =>
            {
                using var registryGuard = LocalLibraryFiles.GuardFile(RegistryPath)
                    ?? throw new InvalidDataException("Het bibliotheekregister ontbreekt. Verwijderen is geweigerd.");
                using var deletion = LocalLibraryFiles.PrepareLibraryDeletion(directory);
                // This changes the list read above. It is only persisted by the move further down.
                registrations.RemoveAll(entry => entry.Id == library.Id);
                var temporaryPath = $"{RegistryPath}.tmp-{Guid.NewGuid():N}";
                try
                {
                    // CreateNew fails rather than overwrite an existing file. Flush(true) pushes
                    // the bytes to disk before any library files are deleted.
                    using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { JsonSerializer.Serialize(output, registrations, new JsonSerializerOptions { WriteIndented = true }); output.Flush(true); }
                    // Last point where cancellation is honored. After this, deletion and the
                    // registry swap run to the end.
                    token.ThrowIfCancellationRequested();
                    deletion.Delete();
                    deletion.Dispose();
                    LocalLibraryFiles.DeleteEmptyLibraryDirectories(directory);
                    // The guard on the registry path is released before File.Move replaces that
                    // path.
                    registryGuard.Dispose();
                    File.Move(temporaryPath, RegistryPath, true);
                }
                finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            }, token, true).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }, token);

    /// <summary>
    /// Accepts a storage location only when the registry has an entry with its id. The id must
    /// equal the hash of both the caller's path and the registered path, and DirectoryPath must be
    /// absolute and equal root\Libraries\id, ignoring case.
    /// </summary>
    private string ValidateLocation(LocalLibraryStorage library, List<Registration> registrations, bool cacheOnly)
    {
        var entry = registrations.SingleOrDefault(item => item.Id == library.Id);
        var canonicalDirectory = Path.Combine(root, "Libraries", Identify(library.LibraryPath));
        if (entry is null || library.Id != Identify(library.LibraryPath) || !Path.IsPathFullyQualified(library.DirectoryPath) ||
            !string.Equals(Path.GetFullPath(library.DirectoryPath), canonicalDirectory, StringComparison.OrdinalIgnoreCase) ||
            Identify(entry.LibraryPath) != library.Id)
            throw new InvalidDataException("De opslaglocatie hoort niet bij deze geregistreerde bibliotheek. Verwijderen is geweigerd.");
        var candidate = cacheOnly ? Path.Combine(canonicalDirectory, "Thumbnails") : canonicalDirectory;
        foreach (var registration in registrations)
        {
            var registeredLibrary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(registration.LibraryPath));
            // Overlap is checked in both directions. With library C:\Data and root C:\Data\App,
            // the candidate C:\Data\App\Libraries\id lies inside C:\Data and is refused.
            if (IsWithin(candidate, registeredLibrary) || IsWithin(registeredLibrary, candidate))
                throw new InvalidDataException("De lokale opslag overlapt een fotobibliotheek. Verwijderen is geweigerd om bronbestanden te beschermen.");
        }
        return candidate;
    }

    /// <summary>
    /// Appending a separator to the parent keeps C:\Photos2 from counting as inside C:\Photos.
    /// Comparison ignores case.
    /// </summary>
    private static bool IsWithin(string path, string parent) =>
        path.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// DirectoryNotFoundException yields 0, and I/O, access or security errors yield null. Other
    /// exceptions propagate.
    /// </summary>
    private static long? Measure(Func<long> measure)
    {
        try { return measure(); } catch (DirectoryNotFoundException) { return 0; } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }

    private static long FileBytes(string path)
    {
        try { return new FileInfo(path).Length; } catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return 0; }
    }

    /// <summary>
    /// StorageDirectory is stored relative to the root, as Libraries\id.
    /// </summary>
    private sealed record Registration(string Id, string LibraryPath, string StorageDirectory);
    private List<Registration> ReadRegistry()
    {
        // No file means no libraries yet, so the first registration creates it.
        if (!File.Exists(RegistryPath)) return [];
        try
        {
            var registrations = JsonSerializer.Deserialize<List<Registration>>(File.ReadAllText(RegistryPath))
                ?? throw new InvalidDataException("Het bibliotheekregister is ongeldig.");
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (var registration in registrations)
            {
                // Rejects null entries, ids that don't match the hash of their path, duplicate
                // ids, and storage folders other than Libraries\id. A relative or blank path makes
                // Identify throw ArgumentException.
                if (registration is null || registration.Id != Identify(registration.LibraryPath) || !identifiers.Add(registration.Id) ||
                    registration.StorageDirectory != Path.Combine("Libraries", registration.Id))
                    throw new InvalidDataException("Het bibliotheekregister bevat een ongeldige opslaglocatie.");
            }
            return registrations;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            // JSON errors and ArgumentException from Identify are both rewrapped as
            // InvalidDataException. The registry file is left untouched.
            throw new InvalidDataException("Het bibliotheekregister kan niet worden gelezen; het bestand is niet overschreven.", exception);
        }
    }

    /// <summary>
    /// The stored StorageDirectory is ignored. The folder is always rebuilt from the current root
    /// and the id.
    /// </summary>
    private LocalLibraryStorage Location(Registration registration) =>
        new(registration.Id, registration.LibraryPath, Path.Combine(root, "Libraries", registration.Id));
}
