/*
 * Runs LibraryCatalog.OpenAsync against real temporary folders. The tests cover a first scan,
 * serving the stored index, rescanning on checkForChanges, keeping the index when photos vanish,
 * and refresh. They also cover a rescan that cannot read a folder or a metadata file, and
 * rebuilding an index whose schema version is unsupported.
 */
using Taltelin.Core.Models;
using Taltelin.Storage;

namespace Taltelin.Tests;

public class LibraryCatalogTests
{
    [Fact]
    public async Task OpenAsync_ScansServesIndexFollowsChangesAndKeepsIndexWhenPhotosVanish()
    {
        using var temp = new TempFolder();
        var root = temp.Combine("Fotos");
        temp.File("Fotos/2023-05-14 Trip/a.jpg");
        temp.File("Fotos/2023-05-14 Trip/b.JPEG");
        temp.File("Fotos/2023-05-14 Trip/Canon/c.jpg");
        // The metadata names "A.jpg" while the file is a.jpg, and a.jpg is still expected to be
        // the favourite.
        temp.File("Fotos/2023-05-14 Trip/.taltelin.json", """{"photos":{"A.jpg":{"favorite":true}}}""");
        // The .cache folder is expected to be excluded and loose.jpg ignored, as it sits directly
        // in the root; neither appears among the photos.
        temp.File("Fotos/.cache/x.jpg");
        temp.File("Fotos/loose.jpg");
        temp.File("Fotos/Zomer/d.jpg");
        temp.File("Fotos/Zomer/notes.txt");
        var summer = new DateTime(2020, 6, 1, 12, 0, 0);
        // Zomer has no leading date, so its album date must come from this last write time.
        Directory.SetLastWriteTime(Path.Combine(root, "Zomer"), summer);
        var catalog = new LibraryCatalog(new LocalLibraryStore(temp.Combine("App")), TempFolder.Scanner());

        var first = await catalog.OpenAsync(root, null, default);
        Assert.False(first.IsEmpty);
        Assert.Equal([("2023-05-14 Trip", new DateTime(2023, 5, 14)), ("Zomer", summer)],
            first.Snapshot.Albums.OrderBy(album => album.Name).Select(album => (album.Name, album.Date)));
        Assert.Equal(["a.jpg", "b.JPEG", "c.jpg", "d.jpg"], first.Snapshot.Photos.Select(photo => photo.FileName).Order());
        Assert.Equal("2023-05-14 Trip", first.Snapshot.Photos.Single(photo => photo.FileName == "c.jpg").Album.Name);
        Assert.Equal(["a.jpg"], first.Snapshot.Photos.Where(photo => photo.IsFavorite).Select(photo => photo.FileName));
        // TakenAt equals the file's local last write time, meaning no capture date replaced it in
        // this scan.
        Assert.All(first.Snapshot.Photos, photo => Assert.Equal((photo.FilePath, photo.FilePath, File.GetLastWriteTime(photo.FilePath), (long?)new FileInfo(photo.FilePath).Length),
            (photo.ThumbnailUri, photo.SourceUri, photo.TakenAt, photo.FileSize)));

        temp.File("Fotos/Zomer/e.jpg");
        // A plain open serves the index, so e.jpg stays unseen until checkForChanges rescans.
        Assert.Equal(4, (await catalog.OpenAsync(root, null, default)).Snapshot.PhotoCount);
        Assert.Equal(5, (await catalog.OpenAsync(root, null, default, checkForChanges: true)).Snapshot.PhotoCount);

        foreach (var name in new[] { "a.jpg", "b.JPEG", "Canon/c.jpg" }) File.Delete(Path.Combine(root, "2023-05-14 Trip", name));
        // Three of the five indexed photos are gone; the catalog keeps all five and reports that
        // the scan found 2 of them.
        var kept = await catalog.OpenAsync(root, null, default, checkForChanges: true);
        Assert.Equal(5, kept.Snapshot.PhotoCount);
        Assert.Contains("2 van 5", kept.Information);
        Assert.Equal(5, (await catalog.OpenAsync(root, null, default)).Snapshot.PhotoCount);

        // Refresh takes the scan as it stands, dropping the deleted photos, and reports nothing.
        var refreshed = await catalog.OpenAsync(root, null, default, refresh: true);
        Assert.Equal(["d.jpg", "e.jpg"], refreshed.Snapshot.Photos.Select(photo => photo.FileName).Order());
        Assert.Null(refreshed.Information);
    }

    [Fact]
    public async Task OpenAsync_KeepsPhotosAndMetadataOfWhatItCannotRead()
    {
        using var temp = new TempFolder();
        var root = temp.Combine("Lib");
        foreach (var name in new[] { "a", "b", "c", "d" }) temp.File($"Lib/Good/{name}.jpg");
        var hidden = temp.File("Lib/Bad/e.jpg");
        var json = temp.File("Lib/Good/.taltelin.json", """{"photos":{"a.jpg":{"favorite":true}}}""");
        // The flag lets the first open index Bad normally, then makes the rescan fail to read it.
        var blocked = false;
        var errors = new List<LibraryScanError>();
        var scanner = TempFolder.Scanner(
            folder => blocked && folder.Name == "Bad" ? throw new UnauthorizedAccessException() : folder.EnumerateFileSystemInfos(),
            error => { errors.Add(error); return "Logboek niet geschreven"; });
        var catalog = new LibraryCatalog(new LocalLibraryStore(temp.Combine("App")), scanner);
        await catalog.OpenAsync(root, null, default);

        blocked = true;
        // Corrupt metadata makes the rescan fall back to the favourites already in the index.
        File.WriteAllText(json, "{ not json");
        var reported = new List<LibraryScanProgress>();
        var result = await catalog.OpenAsync(root, new SynchronousProgress(reported), default, checkForChanges: true);

        var snapshot = result.Snapshot;
        // Bad could not be read, so it is left unchecked and e.jpg is kept from the previous
        // index.
        Assert.Equal([Path.Combine(root, "Bad")], snapshot.UncheckedPaths);
        Assert.Equal([Path.Combine(root, "Bad"), json], snapshot.SkippedDetails.Select(issue => issue.Path).Order());
        Assert.Equal([Path.Combine(root, "Bad"), json], errors.Select(error => error.Path).Order());
        Assert.Equal("Logboek niet geschreven", snapshot.DiagnosticsWarning);
        Assert.Contains(snapshot.Photos, photo => photo.FilePath == hidden);
        Assert.True(snapshot.Photos.Single(photo => photo.FileName == "a.jpg").IsFavorite);
        // Bad reports no progress because its read failed; the first report is Good with 4 photos,
        // and a folder failure does not add to the skipped count.
        Assert.Equal(new LibraryScanProgress(1, 4, 0), reported[0]);
        // The stored index keeps all five photos and the issues in the same order.
        var stored = (await catalog.OpenAsync(root, null, default)).Snapshot;
        Assert.Equal(5, stored.PhotoCount);
        Assert.Equal(snapshot.SkippedDetails, stored.SkippedDetails);
    }

    [Fact]
    public async Task OpenAsync_RebuildsAnIndexOfAnUnsupportedVersion()
    {
        using var temp = new TempFolder();
        temp.File("Lib/Album/a.jpg");
        var store = new LocalLibraryStore(temp.Combine("App"));
        var location = await store.RegisterAsync(temp.Combine("Lib"));
        // With Pooling=False, disposing the connection really closes the file.
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={location.DatabasePath};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Sets a schema version the index does not support.
            command.CommandText = "PRAGMA user_version=4";
            command.ExecuteNonQuery();
        }
        // LibraryIndex itself throws; only the catalog turns this into a rebuild.
        await Assert.ThrowsAsync<LibraryIndexException>(() => new LibraryIndex().LoadAsync(location.DatabasePath, location.LibraryPath, default));

        var result = await new LibraryCatalog(store, TempFolder.Scanner()).OpenAsync(location.LibraryPath, null, default);

        Assert.Contains("opnieuw opgebouwd", result.Information);
        Assert.Single((await new LibraryIndex().LoadAsync(location.DatabasePath, location.LibraryPath, default))!.Photos);
    }

    /// <summary>Progress&lt;T&gt; posts to the thread pool; this one records at once.</summary>
    private sealed class SynchronousProgress(List<LibraryScanProgress> reports) : IProgress<LibraryScanProgress>
    {
        /// <summary>
        /// Records on the calling thread, so reported[0] exists as soon as OpenAsync returns.
        /// </summary>
        public void Report(LibraryScanProgress value) => reports.Add(value);
    }
}
