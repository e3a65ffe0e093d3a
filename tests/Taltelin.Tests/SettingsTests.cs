/*
 * Tests the stores for library properties, user settings and the time of the last update check,
 * each read back through a new store instance so the result comes from disk. The properties store
 * also trims device names, refuses invalid ones and will not save over a file changed by someone
 * else.
 */
using Taltelin.Core.Models;
using Taltelin.Storage;

namespace Taltelin.Tests;

public class SettingsTests
{
    [Fact]
    public async Task LibraryProperties_DefaultSaveReload_RefuseInvalidDevice_AndDetectOutsideChange()
    {
        using var temp = new TempFolder();
        var store = new LibraryPropertiesStore(temp.Root);
        var defaults = await store.LoadAsync();
        Assert.False(defaults.SuggestDeviceSubfolders);
        Assert.Empty(defaults.Devices);

        // Device names are trimmed on save, so " Canon " reads back as "Canon".
        await store.SaveAsync(new LibraryProperties { SuggestDeviceSubfolders = true, Devices = [" Canon ", "iPhone"] });
        var reloaded = await new LibraryPropertiesStore(temp.Root).LoadAsync();
        Assert.True(reloaded.SuggestDeviceSubfolders);
        Assert.Equal(["Canon", "iPhone"], reloaded.Devices);

        // A device name containing a slash is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync(new LibraryProperties { Devices = ["a/b"] }));
        // Writing the file outside the store makes the next save throw IOException rather than
        // overwrite those devices.
        File.WriteAllText(Path.Combine(temp.Root, LibraryPropertiesStore.FileName), """{"schemaVersion":1,"devices":["Nikon"]}""");
        await Assert.ThrowsAsync<IOException>(() => store.SaveAsync(reloaded));
    }

    [Fact]
    public async Task UserSettings_RoundTrip_RegisterLastLibrary_AndReadMalformedAsNull()
    {
        using var temp = new TempFolder();
        var path = temp.Combine("App/settings.json");
        var store = new UserSettingsStore(path);
        var settings = new UserSettings(temp.Combine("Lib"), ViewMode: PhotoViewMode.River, SortField: PhotoSortField.FileName, Theme: AppTheme.Light);

        await store.SaveAsync(settings);

        // Saving settings that name a last used library also registers that library in the store
        // rooted at the settings file's folder.
        Assert.Equal(settings, store.Load());
        Assert.Equal(temp.Combine("Lib"), Assert.Single(await new LocalLibraryStore(temp.Combine("App")).ListAsync()).LibraryPath);
        File.WriteAllText(path, "{");
        // Malformed JSON loads as null instead of throwing.
        Assert.Null(store.Load());

        var fresh = new UserSettingsStore(temp.Combine("Fresh/settings.json"));
        await fresh.SaveAsync(new UserSettings());
        // Default settings name no library, so nothing is registered in that folder.
        Assert.Null(fresh.Load()!.LastUsedLibraryPath);
        Assert.Empty(await new LocalLibraryStore(temp.Combine("Fresh")).ListAsync());
    }

    [Fact]
    public async Task UpdateCheck_RemembersTheLastSuccessfulCheck()
    {
        using var temp = new TempFolder();
        var store = new UpdateCheckStore(temp.Combine("App/updates.json"));
        // No saved check yet reads as null.
        Assert.Null(store.Load());
        var checkedAt = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(1));

        await store.SaveAsync(checkedAt);

        Assert.Equal(checkedAt, new UpdateCheckStore(temp.Combine("App/updates.json")).Load());
    }
}
