/*
 * Checks, on a real temporary folder, the thumbnail disk cache and the store that registers
 * libraries, reports their disk usage, clears their thumbnails and removes their local data. The
 * cache test writes images for photos that share one path, so the cached entries differ only in
 * file size and write time. The registry test opens the library through the catalog to get a
 * scanned photo, then writes a thumbnail for it so both the index and the thumbnail sizes are
 * nonzero.
 */
using Taltelin.Core.Models;
using Taltelin.Storage;

namespace Taltelin.Tests;

public class LocalLibraryStoreTests
{
    [Fact]
    public async Task ThumbnailCache_ReadsWhatItWrote_MissesChangedFiles_AndStaysUnderItsLimit()
    {
        using var temp = new TempFolder();
        // A 256 KiB cap; 31 writes of a 20,000-byte image add up to about 620,000 bytes, so the
        // loop below has to evict entries.
        const long limit = 256 * 1024;
        var cache = new ThumbnailDiskCache(temp.Combine("Thumbnails"), limit);
        var album = new Album("Album", temp.Combine("Album"), DateTime.Today);
        // Every photo has the same path, so the cached entry depends on the size and the fixed UTC
        // write time, which are kept stable here.
        Photo Photo(int number, long size = 10) => new(temp.Combine($"Album/{number}.jpg"), $"{number}.jpg", album, DateTime.Today, temp.Combine($"Album/{number}.jpg"))
        {
            FileSize = size,
            LastWriteTimeUtc = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc)
        };
        var image = new byte[20_000];
        image[0] = 42;

        await cache.WriteAsync(Photo(0), image);
        Assert.Equal(image, await cache.ReadAsync(Photo(0)));
        // The same file with size 11 instead of 10 must miss, so a changed file never gets its old
        // thumbnail.
        Assert.Null(await cache.ReadAsync(Photo(0, 11)));

        for (var number = 1; number <= 30; number++) await cache.WriteAsync(Photo(number), image);
        Assert.True(new FileInfo(cache.DatabasePath).Length <= limit);
        // Photo 1 is among the oldest writes and must be gone, while the last write, photo 30,
        // must still be readable.
        Assert.Null(await cache.ReadAsync(Photo(1)));
        Assert.Equal(image, await cache.ReadAsync(Photo(30)));
    }

    [Fact]
    public async Task Registry_ListsUsage_ClearsCache_RemovesLocalFilesOnly_AndRefusesOverlap()
    {
        using var temp = new TempFolder();
        var photo = temp.File("Lib/Album/a.jpg");
        var store = new LocalLibraryStore(temp.Combine("App"));
        var library = await store.RegisterAsync(temp.Combine("Lib"));
        var snapshot = (await new LibraryCatalog(store, TempFolder.Scanner()).OpenAsync(library.LibraryPath, null, default)).Snapshot;
        // The thumbnail is written into the library's own thumbnail folder, which is what the
        // usage listing measures.
        await new ThumbnailDiskCache(library.ThumbnailsPath).WriteAsync(snapshot.Photos.Single(), new byte[100]);

        var usage = Assert.Single(await store.ListWithUsageAsync());
        Assert.Equal(library, usage.Storage);
        Assert.True(usage is { IndexBytes: > 0, ThumbnailBytes: > 0 });

        await store.ClearThumbnailCacheAsync(library);
        Assert.Empty(Directory.GetFiles(library.ThumbnailsPath));
        Assert.True(File.Exists(library.DatabasePath));

        // Removal deletes the store's folder for the library, but the photo in the library folder
        // stays.
        await store.RemoveAsync(library);
        Assert.Empty(await store.ListAsync());
        Assert.False(Directory.Exists(library.DirectoryPath));
        Assert.True(File.Exists(photo));

        // The temp root contains the app folder, so the library overlaps the store's own data;
        // removal must throw and leave both the registration and its folder.
        var overlapping = await store.RegisterAsync(temp.Root);
        await Assert.ThrowsAsync<InvalidDataException>(() => store.RemoveAsync(overlapping));
        Assert.Single(await store.ListAsync());
        Assert.True(Directory.Exists(overlapping.DirectoryPath));
    }
}
