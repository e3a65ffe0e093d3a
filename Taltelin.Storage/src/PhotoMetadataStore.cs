/*
 * Reads and writes per-folder photo metadata kept in a hidden JSON file, under a "photos" object
 * keyed by file name. Reads return case-insensitive dictionaries built by Metadata, and a folder
 * without the file yields no entries. A save checks the names first, then on a worker thread takes
 * an exclusive lock file and merges each change into the parsed JSON. It writes a temporary file
 * and swaps it in only if the file's bytes still match what was read. A change whose favorite or
 * edits part is null leaves that stored part untouched.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltelin.Core.Models;

namespace Taltelin.Storage;

/// <summary>
/// Verwerkt expliciete editorwijzigingen in Taltelin's standaard JSON-bestand per fotomap.
/// </summary>
public sealed partial class PhotoMetadataStore
{
    /// <summary>Het verborgen JSON-bestand waarin alle fotometadata van een map wordt opgeslagen.</summary>
    public const string FileName = ".taltelin.json";
    private static readonly JsonSerializerOptions jsonOptions = new() { WriteIndented = true };

    /// <summary>Geeft de bestandsnamen in een map terug die als favoriet zijn gemarkeerd.</summary>
    public HashSet<string> ReadFavorites(string directory, CancellationToken token = default) =>
        ReadMetadata(directory, token)
            .Where(item => item.Value.IsFavorite.GetValueOrDefault())
            .Select(item => item.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Leest alle door Taltelin beheerde fotometadata van een map in een alleen-lezen momentopname.</summary>
    public IReadOnlyDictionary<string, PhotoMetadata> ReadMetadata(string directory, CancellationToken token = default) =>
        ReadExistingMetadata(directory, token) ??
            new Dictionary<string, PhotoMetadata>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null rather than an empty dictionary when Read reports no original content, so
    /// callers can tell a missing file from one with no photos; each "photos" value is cast to
    /// JsonObject.
    /// </summary>
    internal IReadOnlyDictionary<string, PhotoMetadata>? ReadExistingMetadata(string directory, CancellationToken token)
    {
        var (original, root) = Read(Path.Combine(directory, FileName), token);
        return original is null ? null : ((JsonObject)root["photos"]!).ToDictionary(
            item => item.Key,
            item => Metadata((JsonObject)item.Value!),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Werkt alleen de favorietstatus in de metadata-enveloppe bij en laat andere velden ongewijzigd.</summary>
    public Task SaveFavoritesAsync(string directory, IReadOnlyDictionary<string, bool> changes,
        CancellationToken token = default) =>
        SaveAsync(directory, changes.ToDictionary(
            item => item.Key,
            item => new PhotoMetadata(item.Value, null),
            StringComparer.OrdinalIgnoreCase), token);

    /// <summary>Bewaart een momentopname van fotometadata zonder andere bestands- of persoonsvelden te wijzigen.</summary>
    public Task<IReadOnlyDictionary<string, PhotoMetadata>> SaveAsync(string directory,
        IReadOnlyDictionary<string, PhotoMetadata> changes, CancellationToken token = default) => SaveAsync(
            directory, changes, null, token);

    internal Task<IReadOnlyDictionary<string, PhotoMetadata>> SaveAsync(string directory,
        IReadOnlyDictionary<string, PhotoMetadata> changes,
        Func<IReadOnlyDictionary<string, PhotoMetadata>, CancellationToken, Task>? afterSave,
        CancellationToken token = default)
    {
        // Validation and copying happen before Task.Run, so a bad path or name throws to the
        // caller at once, and later changes to the caller's dictionary do not reach the save. Keys
        // that differ only in case collapse, and the later one wins.
        if (!Path.IsPathFullyQualified(directory)) throw new ArgumentException("Een volledig fotomappad is vereist.", nameof(directory));
        var snapshot = new Dictionary<string, PhotoMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var change in changes)
        {
            ValidateName(change.Key);
            snapshot[change.Key] = change.Value;
        }
        return Task.Run<IReadOnlyDictionary<string, PhotoMetadata>>(async () =>
        {
            var path = Path.Combine(directory, FileName);
            // The lock is held until the lambda ends, so reading, replacing the file and running
            // afterSave are serialized across writers of the same folder.
            using var writeLock = await LockAsync(path + ".lock", token).ConfigureAwait(false);
            var (original, root) = Read(path, token);
            var photos = (JsonObject)root["photos"]!;
            // Maps any casing to the spelling already stored, so a change for "img_1.JPG" updates
            // an existing "IMG_1.jpg" entry instead of adding a second key.
            var keys = photos.ToDictionary(item => item.Key, item => item.Key, StringComparer.OrdinalIgnoreCase);
            var saved = new Dictionary<string, PhotoMetadata>(StringComparer.OrdinalIgnoreCase);
            foreach (var change in snapshot)
            {
                var photoName = keys.GetValueOrDefault(change.Key, change.Key);
                // A new entry starts detached and is only attached to "photos" further down if it
                // ends up non-empty.
                var metadata = photos[photoName] as JsonObject ?? [];
                // True writes the flag and false deletes it, so the file never stores an explicit
                // false from this path.
                if (change.Value.IsFavorite is { } favorite)
                {
                    if (favorite) metadata["favorite"] = true;
                    else metadata.Remove("favorite");
                }
                if (change.Value.Edits is { } edits)
                {
                    // The stored edits object is updated in place; a freshly created one is
                    // attached only if Update left fields in it.
                    var storedEdits = metadata["edits"] as JsonObject ?? [];
                    PhotoEditsJson.Update(storedEdits, edits);
                    if (storedEdits.Count == 0) metadata.Remove("edits");
                    else if (storedEdits.Parent is null) metadata["edits"] = storedEdits;
                }
                // Edits that read back as the original settings are stripped again, so an image
                // reset to its original keeps no "edits" key; a JSON null under "edits" is dropped
                // too.
                if (metadata["edits"] is JsonObject current && PhotoEditsJson.Read(current) == PhotoEditSettings.Original)
                {
                    PhotoEditsJson.Update(current, PhotoEditSettings.Original);
                    if (current.Count == 0) metadata.Remove("edits");
                }
                else if (metadata.TryGetPropertyValue("edits", out var storedNode) && storedNode is null) metadata.Remove("edits");
                // Also clears an explicit false already in the file, even when this change did not
                // touch the favorite.
                if (metadata["favorite"]?.GetValue<bool>() == false) metadata.Remove("favorite");
                // The returned value is read back from the merged JSON, so it reflects stored
                // fields the change left alone, not just the change itself.
                saved[change.Key] = Metadata(metadata);
                if (metadata.Count == 0) photos.Remove(photoName);
                else if (metadata.Parent is null) photos[photoName] = metadata;
            }
            // The index is keyed by full path, so afterSave gets the saved metadata by path.
            var savedPaths = saved.ToDictionary(item => Path.Combine(directory, item.Key), item => item.Value, StringComparer.OrdinalIgnoreCase);
            // When there was no file and nothing is left to store, no file is created, but
            // afterSave still runs.
            if (original is null && photos.Count == 0)
            {
                if (afterSave is not null) await afterSave(savedPaths, token).ConfigureAwait(false);
                return saved;
            }
            // The unique suffix keeps concurrent or leftover temporary files from colliding, and
            // CreateNew fails rather than overwrite one.
            var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, root, jsonOptions);
                    // Flush(true) pushes the bytes to disk before the swap, so a replaced file is
                    // never left half-written.
                    stream.Flush(true);
                }
                token.ThrowIfCancellationRequested();
                var current = Read(path, token).Original;
                // Re-reads the file and compares raw bytes with what was parsed; any outside edit,
                // creation or deletion in between aborts with an IOException and the temporary
                // file is removed.
                if (!(original is null ? current is null : current is not null && original.AsSpan().SequenceEqual(current)))
                    throw new IOException("Het JSON-bestand is tijdens het opslaan gewijzigd. Probeer de fotometadata opnieuw op te slaan.");
                // Move with overwrite false fails if a file appeared after the check; otherwise
                // Replace swaps the new content in over the existing file.
                if (original is null) File.Move(temporary, path, false);
                else File.Replace(temporary, path, null);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // afterSave runs only after the file is in place and still under the lock; if it
            // throws, the file stays written.
            if (afterSave is not null) await afterSave(savedPaths, token).ConfigureAwait(false);
            return saved;
        }, token);
    }

    /// <summary>
    /// Opens the lock file exclusively with DeleteOnClose, so disposing the stream releases the
    /// lock and removes the file.
    /// </summary>
    private static async Task<FileStream> LockAsync(string path, CancellationToken token)
    {
        var attempt = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                RejectReference(path);
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException ex) when ((ex.HResult & 0xffff) is 32 or 33 && attempt++ < 40)
            {
                await Task.Delay(50, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A missing "favorite" key reads as false.
    /// </summary>
    private static PhotoMetadata Metadata(JsonObject metadata) =>
        new(metadata["favorite"]?.GetValue<bool>() ?? false, PhotoEditsJson.Read(metadata["edits"]));

    private static void ValidateName(string name)
    {
        // Path.GetInvalidFileNameChars includes the directory separator, so a name with a folder
        // part is rejected along with blank, "." and "..".
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidDataException("Fotometadata mag alleen bestandsnamen uit dezelfde map bevatten.");
    }

    private static void RejectReference(string path)
    {
        try
        {
            const FileAttributes reference = FileAttributes.Directory | FileAttributes.ReparsePoint;
            // A lock path that is a directory or reparse point is refused; a missing path is fine
            // because the FileStream will create it.
            if ((File.GetAttributes(path) & reference) != 0)
                throw new InvalidDataException("Het metadata-bestand is een map of verwijzing; opslaan is geweigerd.");
        }
        catch (FileNotFoundException) { }
    }
}
