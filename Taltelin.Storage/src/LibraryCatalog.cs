/*
 * Opens a photo library folder by loading its stored index, scanning the disk and deciding whether
 * to accept the scan or keep the previous index. OpenAsync registers the root, loads the earlier
 * snapshot, scans against it and keeps entries under paths the scan could not check. It rejects
 * scans that find far fewer photos or bytes than before. An accepted scan is saved, reloaded and
 * checked against each folder's JSON metadata, with mismatches written back by
 * RepairMetadataAsync. metadataGate serializes every index call in this class, and probeGate
 * limits IsAvailableAsync to one directory probe at a time.
 */
using System.Diagnostics;
using System.Security;
using Taltelin.Core.Models;

namespace Taltelin.Storage;

public sealed class LibraryCatalog(
    LocalLibraryStore? storage = null,
    ILibraryScanner? scanner = null,
    LibraryIndex? index = null,
    Func<string, CancellationToken, Task<bool>>? availability = null)
{
    private readonly LocalLibraryStore storage = storage ?? new(null);
    private readonly ILibraryScanner scanner = scanner ?? new LibraryScanner(null, null);
    private readonly LibraryIndex index = index ?? new();
    /// <summary>
    /// When null, IsAvailableAsync probes the directory itself instead of delegating.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<bool>>? availability = availability;
    /// <summary>
    /// Used with Wait(0), so a caller arriving while a probe runs gets false at once instead of
    /// queuing.
    /// </summary>
    private readonly SemaphoreSlim probeGate = new(1, 1);
    /// <summary>
    /// Held around each index load, save and repair and the whole JSON metadata pass, so these
    /// never interleave.
    /// </summary>
    private readonly SemaphoreSlim metadataGate = new(1, 1);

    /// <summary>
    /// refresh skips the stored index and all fallback checks. checkForChanges forces a scan even
    /// when a stored index loads, and without it a loaded index is returned with no disk access.
    /// </summary>
    public async Task<LibraryLoadResult> OpenAsync(string root,
        IProgress<LibraryScanProgress>? progress, CancellationToken token, bool refresh = false,
        bool checkForChanges = false)
    {
        var location = await storage.RegisterAsync(root).ConfigureAwait(false);
        LibrarySnapshot? previous = null;

        Exception? incrementalError = null;
        // With refresh the scan starts from nothing, so previous stays null and none of the
        // fallbacks below can apply.
        if (!refresh)
        {
            await metadataGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                previous = await index.LoadAsync(location.DatabasePath, location.LibraryPath, token).ConfigureAwait(false);
                // An empty stored index is still returned, but with the flag passed as the second
                // argument set.
                if (previous is not null && !checkForChanges)
                    return previous.Photos.Count == 0 ? new LibraryLoadResult(previous, true) : new LibraryLoadResult(previous);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                or InvalidDataException)
            {
                // An unreadable or corrupt index degrades to a full scan; the saved error makes
                // the save below rebuild the index and adds a message for the user.
                previous = null;
                incrementalError = exception;
            }
            finally
            {
                metadataGate.Release();
            }
        }

        // previous may be null here; when present the scanner can reuse it for an incremental
        // scan.
        var snapshot = await scanner.ScanAsync(location.LibraryPath, progress, token, previous).ConfigureAwait(false);
        string? incrementalMessage = incrementalError is null
            ? null
            : "De incrementele bestandslijst kon niet worden gebruikt; Taltelin heeft de index opnieuw opgebouwd: "
                + incrementalError.Message;

        if (previous is not null)
        {
            var scanned = snapshot;
            // previous is non-null only when refresh is false, so the refresh check below always
            // passes; the check and fallbacks compare against scanned, which excludes retained
            // entries.
            snapshot = RetainUnchecked(snapshot, previous);
            if (!refresh)
            {
                // Retained entries are excluded, so diskCount and the unique bytes count only
                // photos the scan actually found.
                var diskCount = scanned.Photos.Count;
                // Finding nothing keeps the previous index, returned with its collections copied
                // by spread expressions.
                if (diskCount == 0)
                    return new LibraryLoadResult(previous with
                    {
                        Photos = [.. previous.Photos],
                        Albums = [.. previous.Albums]
                    });

                // Long arithmetic avoids int overflow. Example: 200 previous photos and 140 found
                // gives 14000 < 15000, so the previous index is kept with a warning. The same 75%
                // test applies to unique bytes when the previous value is positive.
                if (diskCount * 100L < previous.Photos.Count * 75L ||
                    previous is { UniqueByteCount: > 0 } &&
                    scanned.UniqueByteCount * 100L < previous.UniqueByteCount * 75L)
                    return new LibraryLoadResult(previous with
                    {
                        Photos = [.. previous.Photos],
                        Albums = [.. previous.Albums]
                    }, false, $"Taltelin heeft {diskCount} van {previous.Photos.Count} foto's in deze maplocatie gevonden. Mogelijk is de USB-schijf niet volledig beschikbaar; gebruik Vernieuwen als deze inhoud correct is.");

                // Applies only from 100 photos and uses PhotoCount rather than Photos.Count.
                // Example: PhotoCount 300 and 149 found gives 298 < 300, which triggers the
                // fallback.
                if (previous.PhotoCount >= 100 && diskCount * 2 < previous.PhotoCount)
                    return new LibraryLoadResult(previous with
                    {
                        Photos = [.. previous.Photos],
                        Albums = [.. previous.Albums]
                    }, false, $"Taltelin heeft {diskCount} van {previous.PhotoCount} foto's in deze maplocatie gevonden. Mogelijk is de USB-schijf niet volledig beschikbaar; gebruik Vernieuwen als deze inhoud correct is.");
            }
        }

        // The index is replaced only once the scan is accepted, so a fallback above keeps it.
        await metadataGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The index does not store the scan's own diagnostics, so they are carried over to the
            // snapshot as it is stored.
            await index.SaveAsync(location.DatabasePath, location.LibraryPath, snapshot, token, rebuild: incrementalError is not null).ConfigureAwait(false);
            // Reloading yields the index's own form of the snapshot; the null-forgiving operator
            // assumes a load right after a save returns a value.
            snapshot = (await index.LoadAsync(location.DatabasePath, location.LibraryPath, token).ConfigureAwait(false))! with
            {
                UncheckedPaths = snapshot.UncheckedPaths,
                SkippedEntries = snapshot.SkippedEntries,
                SkippedDetails = snapshot.SkippedDetails,
                DiagnosticsWarning = snapshot.DiagnosticsWarning
            };
        }
        finally
        {
            metadataGate.Release();
        }
        // An unchanged library skips the progress report and the metadata repair.
        if (previous is not null && !refresh && SameContent(previous, snapshot))
            return snapshot.Photos.Count == 0 ? new LibraryLoadResult(snapshot, true) : new LibraryLoadResult(snapshot);

        progress?.Report(new LibraryScanProgress(snapshot.Albums.Count, snapshot.Photos.Count, snapshot.SkippedEntries));

        try
        {
            (snapshot, var metadataMessage) = await RepairMetadataAsync(location.DatabasePath, snapshot, token).ConfigureAwait(false);
            var info = incrementalMessage;
            if (metadataMessage is not null) info = info is null ? metadataMessage : $"{info}{Environment.NewLine}{metadataMessage}";
            return snapshot.Photos.Count == 0 ? new LibraryLoadResult(snapshot, true, info) : new LibraryLoadResult(snapshot, Information: info);
        }
        catch (Exception exception) when (previous is not null &&
                                          exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            return new LibraryLoadResult(previous with
            {
                Photos = [.. previous.Photos],
                Albums = [.. previous.Albums]
            }, false, "De fanouts konden niet naar de lokale index worden geschreven; de vorige index wordt getoond: "
                + exception.Message);
        }
    }

    /// <summary>
    /// Counts are compared first; then each current photo and album must equal, by record equality,
    /// the previous entry with the same path (case-insensitive). Paths that differ only in case
    /// make ToDictionary throw.
    /// </summary>
    private static bool SameContent(LibrarySnapshot previous, LibrarySnapshot current)
    {
        if (previous.Photos.Count != current.Photos.Count || previous.Albums.Count != current.Albums.Count) return false;
        var photos = previous.Photos.ToDictionary(photo => photo.FilePath, StringComparer.OrdinalIgnoreCase);
        var albums = previous.Albums.ToDictionary(album => album.DirectoryPath, StringComparer.OrdinalIgnoreCase);
        return current.Photos.All(photo => photos.TryGetValue(photo.FilePath, out var old) && old == photo) &&
               current.Albums.All(album => albums.TryGetValue(album.DirectoryPath, out var old) && old == album);
    }

    /// <summary>
    /// Previous photos and albums missing from the scan are kept when they lie under an unchecked
    /// path, and photos are then pointed at a single album instance per directory.
    /// </summary>
    private static LibrarySnapshot RetainUnchecked(LibrarySnapshot current, LibrarySnapshot previous)
    {
        var uncheckedPaths = current.UncheckedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);

        bool UnderUncheckedPath(string path)
        {
            // Walks up from the path itself: "D:\Fotos\2020\a.jpg" checks the file,
            // "D:\Fotos\2020", "D:\Fotos" and "D:\", then stops when GetDirectoryName returns
            // null.
            for (var directory = Path.TrimEndingDirectorySeparator(path); !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory))
                if (uncheckedPaths.Contains(directory)) return true;
            return false;
        }

        var photos = current.Photos.ToDictionary(photo => photo.FilePath, StringComparer.OrdinalIgnoreCase);
        foreach (var photo in previous.Photos)
            if (!photos.ContainsKey(photo.FilePath) && UnderUncheckedPath(photo.FilePath))
                photos.Add(photo.FilePath, photo);

        var albums = current.Albums.ToDictionary(album => album.DirectoryPath, StringComparer.OrdinalIgnoreCase);
        foreach (var album in previous.Albums)
            if (!albums.ContainsKey(album.DirectoryPath) && UnderUncheckedPath(album.DirectoryPath))
                albums.Add(album.DirectoryPath, album);
        // Adds any album a photo references but the album list lacks, so the lookups below cannot
        // miss.
        foreach (var photo in photos.Values) albums.TryAdd(photo.Album.DirectoryPath, photo.Album);
        // Photos whose Album differs from the dictionary's instance are rewritten, so Photos and
        // Albums agree.
        var normalizedPhotos = photos.Values
            .Select(photo => photo.Album == albums[photo.Album.DirectoryPath]
                ? photo
                : photo with { Album = albums[photo.Album.DirectoryPath] })
            .ToArray();
        return current with
        {
            Photos = normalizedPhotos,
            Albums = [.. albums.Values]
        };
    }

    /// <summary>
    /// Reads each folder's metadata file, compares favorite and edit values with the index, and
    /// writes only the differences back through the index.
    /// </summary>
    private async Task<(LibrarySnapshot Snapshot, string? Message)> RepairMetadataAsync(
        string databasePath, LibrarySnapshot snapshot, CancellationToken token)
    {
        var work = Task.Run(async () =>
        {
            await metadataGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                var store = new PhotoMetadataStore();
                var repairs = new List<(Photo Photo, PhotoMetadata Metadata)>();
                string? message = null;
                foreach (var folder in snapshot.Photos.GroupBy(photo => Path.GetDirectoryName(photo.FilePath)!,
                             StringComparer.OrdinalIgnoreCase))
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        var fileMetadata = store.ReadExistingMetadata(folder.Key, token);
                        // Without a metadata file the folder's index values are kept; a message
                        // appears only if one of its photos is a favorite or edited.
                        if (fileMetadata is null)
                        {
                            if (folder.Any(photo => photo.IsFavorite || photo.Edits != PhotoEditSettings.Original) && message is null)
                                message = $"Het metadata-bestand ontbreekt: {Path.Combine(folder.Key, PhotoMetadataStore.FileName)}. De bestaande favorieten en bewerkingen zijn behouden.";
                            continue;
                        }
                        foreach (var photo in folder)
                        {
                            token.ThrowIfCancellationRequested();
                            fileMetadata.TryGetValue(photo.FileName, out var saved);
                            // A photo absent from the file is treated as not favorite with
                            // original edits, so differing index values are reset.
                            var desired = new PhotoMetadata(saved?.IsFavorite == true, saved?.Edits ?? PhotoEditSettings.Original);
                            if (photo.IsFavorite != desired.IsFavorite.GetValueOrDefault() || photo.Edits != desired.Edits)
                                repairs.Add((photo, desired));
                        }
                    }
                    catch (Exception exception) when (exception is IOException or InvalidDataException
                        or UnauthorizedAccessException or SecurityException)
                    {
                        Trace.TraceWarning($"JSON-indexcontrole: {folder.Key}\n{exception}");
                        // ??= keeps only the first message; this folder's index data is left
                        // unchanged.
                        message ??= $"De fotometadata konden niet worden gecontroleerd in {folder.Key}: {exception.Message} De bestaande indexgegevens voor deze map zijn behouden.";
                    }
                }
                token.ThrowIfCancellationRequested();
                // No differences means no index write at all.
                if (repairs.Count == 0) return (snapshot, message);

                try
                {
                    var repaired = await index.RepairPhotoEditsAsync(databasePath, repairs, token).ConfigureAwait(false);
                    // Only photos whose paths appear in the returned map get the repaired values.
                    var photos = snapshot.Photos.Select(photo => repaired.TryGetValue(photo.FilePath, out var metadata)
                        ? photo with { IsFavorite = metadata.IsFavorite!.Value, Edits = metadata.Edits }
                        : photo).ToArray();
                    return (snapshot with { Photos = photos }, message);
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException
                    or UnauthorizedAccessException or SecurityException)
                {
                    Trace.TraceWarning($"JSON-indexherstel: {databasePath}\n{exception}");
                    return (snapshot, "De JSON-metadata konden niet in de lokale index worden hersteld: "
                        + exception.Message + " De bestaande index is behouden. Bij opnieuw openen wordt herstel opnieuw geprobeerd.");
                }
            }
            finally
            {
                metadataGate.Release();
            }
        });
        // Observes the exception of a faulted task so it is not left unobserved when the caller
        // stops waiting on cancellation.
        work.ContinueWith(
            static completed => _ = completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // On cancellation the caller returns while the work may still run and hold metadataGate
        // until it finishes.
        return await work.WaitAsync(token).ConfigureAwait(false);
    }

    public async Task<bool> IsAvailableAsync(string root, CancellationToken token = default)
    {
        if (availability is not null) return await availability(root, token).ConfigureAwait(false);
        // A probe still running, even one past its timeout, makes this return false.
        if (!probeGate.Wait(0)) return false;
        var probe = Task.Run(() =>
        {
            try
            {
                token.ThrowIfCancellationRequested();
                // Reading the first entry forces the directory open; MoveNext's result is ignored,
                // so an empty directory counts as available.
                var entries = Directory.EnumerateFileSystemEntries(root).GetEnumerator();
                try { entries.MoveNext(); return true; }
                finally { entries.Dispose(); }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or SecurityException)
            {
                // A missing directory raises an IOException subtype and ends here; a cancellation
                // exception is not caught and propagates.
                return false;
            }
            finally
            {
                // Released only when the probe itself ends, so a hung probe keeps later calls
                // returning false.
                probeGate.Release();
            }
        });
        probe.ContinueWith(static task => _ = task.Exception, CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        try
        {
            // A probe taking longer than two seconds counts as unavailable.
            return await probe.WaitAsync(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return false;
        }
    }
}
