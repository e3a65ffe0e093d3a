/*
 * Stores a library's settings, a device-subfolder flag and a list of device names, as a JSON file
 * inside the library folder. LoadAsync reads and validates the file, then caches both its raw
 * bytes and its parsed object. SaveAsync needs that cache, so LoadAsync must have completed first.
 * It clones the cached object so keys it does not manage are kept, writes a temporary file, and
 * replaces the real file only if the file's bytes still equal the cached ones. A successful save
 * refreshes the cache, so the next save is compared against what this one wrote.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltelin.Core.Models;

namespace Taltelin.Storage;

public sealed class LibraryPropertiesStore
{
    public const string FileName = ".taltelin-library.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string path;
    /// <summary>
    /// Parsed object from the last successful load or save; null until LoadAsync finishes.
    /// </summary>
    private JsonObject? document;
    /// <summary>
    /// Exact bytes last read or written, used to detect changes made by others; null means the file
    /// did not exist when it was loaded.
    /// </summary>
    private byte[]? original;

    public LibraryPropertiesStore(string libraryPath)
    {
        // Requiring a fully qualified path keeps GetFullPath from resolving against the current
        // directory.
        if (!Path.IsPathFullyQualified(libraryPath))
        {
            throw new ArgumentException("Een volledig bibliotheekpad is vereist.", nameof(libraryPath));
        }

        path = Path.Combine(Path.GetFullPath(libraryPath), FileName);
    }

    public Task<LibraryProperties> LoadAsync(CancellationToken token = default) =>
        Task.Run(() =>
        {
            // Cancellation is checked before reading and again after validation, so a cancelled
            // load never updates the cached state.
            token.ThrowIfCancellationRequested();
            byte[]? bytes = ReadBytes();
            // A missing file yields a fresh version-1 object, so a later save creates a valid
            // file.
            JsonObject data = bytes is null ? new JsonObject { ["schemaVersion"] = 1 } : Parse(bytes);
            LibraryProperties properties = ReadProperties(data);
            token.ThrowIfCancellationRequested();
            // The cache is assigned only after every check has passed, so an invalid file throws
            // and leaves the previous state intact.
            original = bytes;
            document = data;
            return properties;
        }, token);

    public Task SaveAsync(LibraryProperties properties, CancellationToken token = default)
    {
        // Device names are validated before the task starts, so a bad name throws
        // ArgumentException synchronously to the caller.
        string[] devices = NormalizeDevices(properties.Devices);
        if (document is null)
        {
            throw new InvalidOperationException("Laad de bibliotheekeigenschappen voordat je ze opslaat.");
        }

        // The clone is edited instead of the cached document, so a failed write leaves the cache
        // unchanged.
        var updated = (JsonObject)document.DeepClone();
        updated["suggestDeviceSubfolders"] = properties.SuggestDeviceSubfolders;
        updated["devices"] = new JsonArray(devices.Select(name => JsonValue.Create(name)!).ToArray());
        return Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            // A unique temporary name in the same folder as the target; CreateNew below fails
            // rather than overwrite an existing file.
            string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(updated, JsonOptions);
                using (var stream = new FileStream(
                    temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes);
                    // Flush(true) pushes the bytes to disk before the file is swapped in.
                    stream.Flush(true);
                }

                token.ThrowIfCancellationRequested();
                byte[]? current = ReadBytes();
                // The file must be exactly as it was at load time. If it was absent then, it must
                // still be absent. Otherwise its bytes must be identical. For example, a file
                // created by another process after loading a missing file fails this test.
                if (!(original is null ? current is null : current is not null && original.AsSpan().SequenceEqual(current)))
                {
                    throw new IOException(
                        "De bibliotheekeigenschappen zijn ondertussen gewijzigd. Open het venster opnieuw om de nieuwste instellingen te laden.");
                }

                if (original is null)
                {
                    // overwrite: false makes the move throw if a file appeared after the check
                    // above, rather than overwrite it.
                    File.Move(temporary, path, overwrite: false);
                }
                else
                {
                    File.Replace(temporary, path, destinationBackupFileName: null);
                }

                original = bytes;
                document = updated;
            }
            finally
            {
                // After a successful move or replace the temporary file is gone, so this only
                // cleans up after a failure or cancellation.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }, token);
    }

    /// <summary>
    /// Trims each name and rejects empty names, names over 100 characters, "." and "..", and
    /// invalid file-name characters. Duplicates are compared case-insensitively and input order is
    /// kept. For example, [" Phone ", "phone"] gives "Phone" and then throws on "phone".
    /// </summary>
    public static string[] NormalizeDevices(IEnumerable<string> devices)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalized = new List<string>();
        foreach (string? device in devices)
        {
            // A null entry becomes an empty string and is rejected by the length check.
            string name = device?.Trim() ?? "";
            if (name.Length is 0 or > 100 || name is "." or ".." ||
                name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException(
                    "Gebruik voor ieder apparaat een geldige naam van maximaal 100 tekens, zonder padtekens.");
            }

            if (!names.Add(name))
            {
                throw new ArgumentException($"De apparaatnaam '{name}' komt meerdere keren voor.");
            }

            normalized.Add(name);
        }

        return [.. normalized];
    }

    /// <summary>
    /// Returns null when the file does not exist. A directory or reparse point at the settings path
    /// throws, so the store neither reads through nor replaces it.
    /// </summary>
    private byte[]? ReadBytes()
    {
        try
        {
            FileAttributes attributes = File.GetAttributes(path);
            if (attributes.HasFlag(FileAttributes.Directory) ||
                attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new InvalidDataException(
                    "Het instellingenbestand is een map of verwijzing en wordt niet gewijzigd.");
            }

            return File.ReadAllBytes(path);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    private static JsonObject Parse(byte[] bytes)
    {
        try
        {
            // A root that is an array or a scalar becomes null here and fails the version check.
            var data = JsonNode.Parse(bytes) as JsonObject;
            if (data is null || data["schemaVersion"] is not JsonValue version ||
                !version.TryGetValue(out int schemaVersion) || schemaVersion != 1)
            {
                throw new InvalidDataException(
                    "De bibliotheekeigenschappen hebben een onbekend formaat of een niet-ondersteunde schemaversie.");
            }

            return data;
        }
        catch (Exception error) when (error is JsonException or ArgumentException or InvalidOperationException)
        {
            throw new InvalidDataException(
                "Het bestand met bibliotheekeigenschappen bevat ongeldige JSON en wordt niet overschreven.", error);
        }
    }

    /// <summary>
    /// Missing keys fall back to false and an empty list, while keys holding the wrong type throw.
    /// Names go through NormalizeDevices, and its ArgumentException is rethrown as
    /// InvalidDataException, so all format failures while loading share one exception type.
    /// </summary>
    private static LibraryProperties ReadProperties(JsonObject data)
    {
        bool suggest = false;
        // A key that is present but holds JSON null also fails, because a null node is not a
        // JsonValue.
        if (data.TryGetPropertyValue("suggestDeviceSubfolders", out JsonNode? suggestNode) &&
            (suggestNode is not JsonValue value || !value.TryGetValue(out suggest)))
        {
            throw new InvalidDataException("De instelling voor apparaatsubmappen is ongeldig.");
        }

        var devices = new List<string>();
        if (data.TryGetPropertyValue("devices", out JsonNode? devicesNode))
        {
            if (devicesNode is not JsonArray array)
            {
                throw new InvalidDataException("De apparatenlijst is ongeldig.");
            }

            foreach (JsonNode? node in array)
            {
                // Non-string elements and JSON nulls in the array are rejected.
                if (node is not JsonValue item || !item.TryGetValue(out string? name) || name is null)
                {
                    throw new InvalidDataException("De apparatenlijst bevat een ongeldige naam.");
                }

                devices.Add(name);
            }
        }

        try
        {
            return new LibraryProperties
            {
                SuggestDeviceSubfolders = suggest,
                Devices = NormalizeDevices(devices),
            };
        }
        catch (ArgumentException error)
        {
            throw new InvalidDataException(error.Message, error);
        }
    }
}
