/*
 * Checks how photo edits reach disk and the index: a save queue hands each folder's changes to the
 * per-folder JSON store, which then updates the library index, and a folder that cannot be written
 * keeps its changes queued with an error. The second test checks that EXIF and dimension updates
 * change an index row only when the photo passed in still matches that row's file size and write
 * time. Both tests open the library through OpenAsync, which returns the registered storage paths
 * together with the scanned snapshot.
 */
using System.Text.Json.Nodes;
using Taltelin.Core.Models;
using Taltelin.Storage;

namespace Taltelin.Tests;

public class MetadataTests
{
    /// <summary>
    /// Scans the library folder through the catalog first, then registers the same folder to get
    /// the paths of its index database.
    /// </summary>
    private static async Task<(LocalLibraryStorage Location, LibrarySnapshot Snapshot)> OpenAsync(TempFolder temp)
    {
        var store = new LocalLibraryStore(temp.Combine("App"));
        var snapshot = (await new LibraryCatalog(store, TempFolder.Scanner()).OpenAsync(temp.Combine("Lib"), null, default)).Snapshot;
        return (await store.RegisterAsync(temp.Combine("Lib")), snapshot);
    }

    [Fact]
    public async Task SaveQueue_WritesJsonKeepingUnknownKeysThenIndex_AndKeepsUnwritableChangesPending()
    {
        using var temp = new TempFolder();
        var photo = temp.File("Lib/Album/a.jpg");
        // This JSON holds keys the edit model does not use, a top-level owner and a per-photo
        // rating and filter, which must all survive the save.
        var json = temp.File("Lib/Album/.taltelin.json", """{"owner":"x","photos":{"a.jpg":{"rating":5,"edits":{"filter":"warm"}}}}""");
        // A photo in a second folder, whose JSON file is blocked below.
        var blocked = temp.File("Lib/Locked/b.jpg");
        var (location, _) = await OpenAsync(temp);
        var index = new LibraryIndex();
        var metadata = new PhotoMetadataStore();
        // Each saved folder passes its saved and next state to the index, so the database row
        // follows the JSON file.
        using var queue = new PhotoMetadataSaveQueue((directory, changes, token) => metadata.SaveAsync(directory, changes,
            (saved, next) => index.UpdatePhotoEditsAsync(location.DatabasePath, saved, next), token), PhotoMetadataSaveQueue.SaveDelayMilliseconds);
        // Non-default values in the crop, angle, adjustments, quarter turns and vertical flip, so
        // the round trip covers every part of the settings.
        var edits = new PhotoEditSettings(new CropRegion(0.1, 0.2, 0.5, 0.25), -3.5, new PhotoAdjustments(warmth: 20), 1, flipVertical: true);

        queue.SetFavorite(photo, true);
        queue.SetEdits(photo, edits);
        Assert.True(await queue.FlushAsync());

        var root = JsonNode.Parse(File.ReadAllText(json))!;
        Assert.Equal("x", (string?)root["owner"]);
        Assert.Equal(5, (int?)root["photos"]!["a.jpg"]!["rating"]);
        Assert.Equal("warm", (string?)root["photos"]!["a.jpg"]!["edits"]!["filter"]);
        // The index must hold the same favorite flag and edits that were written to the JSON file.
        var stored = (await index.LoadAsync(location.DatabasePath, location.LibraryPath, default))!.Photos.Single(item => item.FilePath == photo);
        Assert.True(stored.IsFavorite);
        Assert.Equal(edits, stored.Edits);

        // A directory at the lock file's path makes saving fail for this folder only.
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(blocked)!, ".taltelin.json.lock"));
        queue.SetFavorite(blocked, true);
        // A failed folder makes FlushAsync return false; its change stays pending and the error
        // names that folder.
        Assert.False(await queue.FlushAsync());
        Assert.True(queue.HasPendingChanges);
        Assert.Equal(Path.GetDirectoryName(blocked), Assert.Single(queue.Errors).DirectoryPath);
    }

    [Fact]
    public async Task ExifAndDimensions_ChangeOnlyRowsWhoseFileIsUnchanged()
    {
        using var temp = new TempFolder();
        temp.File("Lib/Album/a.jpg");
        temp.File("Lib/Album/b.jpg");
        var (location, snapshot) = await OpenAsync(temp);
        var a = snapshot.Photos.Single(photo => photo.FileName == "a.jpg");
        var b = snapshot.Photos.Single(photo => photo.FileName == "b.jpg");
        var taken = new DateTime(2024, 8, 1, 10, 30, 0);
        var index = new LibraryIndex();

        // a keeps its indexed size, but b claims a size one byte larger than its file, so only a's
        // row may take the new capture date, GPS and size.
        await index.UpdateExifAsync(location.DatabasePath, [
            a with { CapturedAt = taken, CaptureDateRead = true, GpsRead = true, Latitude = 52.1, Longitude = 5.2, PixelWidth = 40, PixelHeight = 30 },
            b with { FileSize = b.FileSize + 1, CapturedAt = taken, CaptureDateRead = true }]);
        // b passed as scanned matches its row, so 800 × 600 is stored even though b's EXIF update
        // was refused.
        await index.UpdatePhotoDimensionsAsync(location.DatabasePath, b, 800, 600);
        // A write time one second later no longer matches a's row, so the 1 × 1 size is ignored
        // and 40 × 30 from the EXIF update stays.
        await index.UpdatePhotoDimensionsAsync(location.DatabasePath, a with { LastWriteTimeUtc = a.LastWriteTimeUtc!.Value.AddSeconds(1) }, 1, 1);

        var photos = (await index.LoadAsync(location.DatabasePath, location.LibraryPath, default))!.Photos.ToDictionary(photo => photo.FileName);
        Assert.Equal((taken, true, 52.1, 5.2, 40, 30),
            (photos["a.jpg"].CapturedAt, photos["a.jpg"].GpsRead, photos["a.jpg"].Latitude, photos["a.jpg"].Longitude, photos["a.jpg"].PixelWidth, photos["a.jpg"].PixelHeight));
        // b has no capture date and CaptureDateRead is still false, showing that its EXIF update
        // was dropped.
        Assert.Equal((null, false, 800, 600),
            (photos["b.jpg"].CapturedAt, photos["b.jpg"].CaptureDateRead, photos["b.jpg"].PixelWidth, photos["b.jpg"].PixelHeight));

        // A snapshot whose row for a has zero dimensions must still save and load with both
        // photos.
        await index.SaveAsync(location.DatabasePath, location.LibraryPath, snapshot with { Photos = [a with { PixelWidth = 0, PixelHeight = 0 }, b] }, default);
        Assert.Equal(["a.jpg", "b.jpg"], (await index.LoadAsync(location.DatabasePath, location.LibraryPath, default))!.Photos.Select(photo => photo.FileName).Order());
    }
}
