using System.Text.Json;

namespace Taltelin.Storage;

public interface IUserSettingsStore
{
    UserSettings? Load();
    Task SaveAsync(UserSettings settings);
}

public sealed class UserSettingsStore : IUserSettingsStore
{
    private readonly string path;

    public UserSettingsStore(string? settingsFile = null)
    {
        this.path = settingsFile ?? Path.Combine(LocalLibraryStore.DefaultApplicationDirectory, "settings.json");
    }

    public UserSettings? Load()
    {
        try
        {
            return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(this.path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or System.Security.SecurityException)
        {
            // Missing, unreadable or malformed files yield null; other exception types still
            // propagate.
            return null;
        }
    }

    public Task SaveAsync(UserSettings settings)
    {
        return Task.Run(async () =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(this.path))!);
            // Writing to a .tmp file first and then moving it over the target means an interrupted
            // write never leaves settings.json truncated. Each save has its own .tmp file, so
            // overlapping saves never write or move the same one.
            var temporaryFile = $"{this.path}.tmp-{Guid.NewGuid():N}";
            File.WriteAllText(temporaryFile, JsonSerializer.Serialize(settings));
            File.Move(temporaryFile, this.path, overwrite: true);
            // Demo libraries and blank paths are never registered as the last used library.
            if (!settings.UseDemoLibrary && !string.IsNullOrWhiteSpace(settings.LastUsedLibraryPath))
            {
                var applicationDirectory = Path.GetDirectoryName(Path.GetFullPath(this.path))!;
                await new LocalLibraryStore(applicationDirectory)
                    .RegisterAsync(settings.LastUsedLibraryPath)
                    .ConfigureAwait(false);
            }
        });
    }
}
