/*
 * Stores the time of the last successful update check as JSON, by default in updates.json under
 * LocalLibraryStore.DefaultApplicationDirectory. Load returns null when the file is missing,
 * unreadable or malformed, and SaveAsync writes a uniquely named temporary file beside the target
 * and moves it over.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taltelin.Storage;

/// <summary>
/// Persists only the time of a successful update check.
/// </summary>
public sealed class UpdateCheckStore
{
    private readonly string path;

    public UpdateCheckStore(string? stateFile = null) =>
        path = stateFile ?? Path.Combine(LocalLibraryStore.DefaultApplicationDirectory, "updates.json");

    public DateTimeOffset? Load()
    {
        // A missing file raises FileNotFoundException, an IOException, and a JSON null yields a
        // null state; both come back as null.
        try { return JsonSerializer.Deserialize<State>(File.ReadAllText(path))?.LastSuccessfulCheckUtc; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or System.Security.SecurityException)
        { return null; }
    }

    public async Task SaveAsync(DateTimeOffset checkedAt)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writing beside the target then moving with overwrite means readers see either the old
        // file or the complete new one; the finally block deletes the temporary file if the write
        // or move failed.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new State(checkedAt.ToUniversalTime()))).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private sealed record State(DateTimeOffset? LastSuccessfulCheckUtc);
}
