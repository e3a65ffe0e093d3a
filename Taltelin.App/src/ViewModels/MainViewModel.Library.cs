using System.Diagnostics;
using System.IO;
using System.Security;
using Taltelin.App.Services;
using Taltelin.Core.Models;
using Taltelin.Storage;

namespace Taltelin.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Opens or refreshes a real library. A cancel or a failure keeps the open library, says why in
    /// LibraryMessage and returns false.
    /// </summary>
    private async Task<bool> OpenLibraryCoreAsync(string path, bool refresh, bool checkForChanges = false)
    {
        if (IsWorking)
            return false;
        var cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        scanCancellation = cancellation;
        IsRefreshing = refresh;
        OpeningLibraryPath = path;
        IsScanning = true;
        ScanMessage = "Wijzigingen opslaan…";
        OpeningFeedbackWork = ShowOpeningFeedbackAsync(cancellation);
        var completed = false;
        try
        {
            // Pending changes must be saved before switching. If that fails, the current library
            // stays open. The flush is not cancelled, since a cancelled save counts as a failed one.
            if (!await FlushMetadataChangesAsync())
                return false;
            if (refresh)
                ConsumeLibraryChanges();
            metadataDuringLoad = new(StringComparer.OrdinalIgnoreCase);
            ScanMessage = refresh ? "Bibliotheek vernieuwen…" : "Bibliotheek openen…";
            // Progress is dropped once this open has ended or was cancelled.
            var progress = new Progress<LibraryScanProgress>(value =>
            {
                if (ReferenceEquals(scanCancellation, cancellation) && !token.IsCancellationRequested)
                    ScanMessage = $"{PhotoCountText.Photos(value.Photos)} in {PhotoCountText.Number(value.Albums)} " +
                        (value.Albums == 1 ? "album" : "albums") + " gevonden";
            });
            var library = await new LocalLibraryStore().RegisterAsync(path);
            // An unreachable source shows its stored index without a scan, and read-only.
            var offline = catalog is not null && !await catalog.IsAvailableAsync(path, token);
            var result = catalog is not null
                ? await catalog.OpenAsync(path, progress, token, refresh && !offline, checkForChanges && !offline)
                : new LibraryLoadResult(await scanner.ScanAsync(path, progress, token));
            var loader = new ThumbnailImageLoader(new ThumbnailDiskCache(library.ThumbnailsPath));
            var prepared = await Task.Run(() => result.Snapshot.Photos
                .Select(photo => new PhotoViewModel(photo, photo.IsFavorite, loader))
                .ToArray(), token);
            // Changes made while loading went to the current queue; they are saved before it is
            // replaced, and ApplySnapshot puts them on the new photos.
            if (!await FlushMetadataChangesAsync())
                return false;

            var database = library.DatabasePath;
            var store = new PhotoMetadataStore();
            ConfigureMetadataSaving(new PhotoMetadataSaveQueue(
                (directory, changes, saveToken) => store.SaveAsync(directory, changes,
                    (saved, indexToken) => new LibraryIndex().UpdatePhotoEditsAsync(database, saved, indexToken),
                    saveToken),
                PhotoMetadataSaveQueue.SaveDelayMilliseconds));
            thumbnails = loader;
            IsApplyingRefresh = refresh;
            try
            {
                ApplySnapshot(result.Snapshot, demo: false,
                    preparedPhotos: prepared,
                    preparedByAlbum: prepared.ToLookup(photo => photo.Model.Album),
                    offline: offline,
                    preserveView: refresh);
            }
            finally
            {
                IsApplyingRefresh = false;
            }
            // A refresh keeps the viewer open; it is reconciled once, after the selection is restored.
            if (refresh && IsViewerOpen)
                _ = Viewer.ReconcileAsync(Photos.Cast<PhotoViewModel>());
            LibraryMessage = offline ? OfflineMessage : result.Information ?? "";
            // A refresh keeps the watcher and the changes recorded while it ran.
            if (!refresh)
                ResetLibrarySynchronization(path);
            sourceMonitor.Start();
            StartExifUpgrade(database);
            LastUsedLibraryPath = path;
            LibraryPath = path;
            await SaveSettingsAsync();
            completed = true;
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            LibraryMessage = refresh ? "Vernieuwen geannuleerd." : "Openen geannuleerd. De vorige bibliotheek blijft geopend.";
            return false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidDataException or SecurityException)
        {
            Trace.TraceWarning($"Bibliotheek niet geopend: {path}\n{error}");
            LibraryMessage = (refresh ? "De bibliotheek kon niet worden vernieuwd: " : "De bibliotheek kon niet worden geopend: ")
                + error.Message;
            return false;
        }
        finally
        {
            metadataDuringLoad = null;
            if (refresh)
                CompleteLibrarySynchronization(completed, DateTimeOffset.UtcNow);
            if (ReferenceEquals(scanCancellation, cancellation))
                scanCancellation = null;
            cancellation.Dispose();
            IsOpeningFeedbackVisible = false;
            IsScanning = false;
            IsRefreshing = false;
            OpeningLibraryPath = "";
            ScanMessage = "";
        }
    }

    /// <summary>
    /// The watcher is made off the UI thread and installed only while its generation and root are
    /// still current; otherwise it is disposed. A failure leaves no watcher, and
    /// EnsureLibraryWatcher tries again after nextWatcherAttempt.
    /// </summary>
    private async Task CreateLibraryWatcherAsync(string root, int generation)
    {
        FileSystemWatcher? watcher;
        try
        {
            watcher = await Task.Run(() =>
            {
                var created = new FileSystemWatcher(root) { IncludeSubdirectories = true };
                try
                {
                    created.Created += LibrarySourceChanged;
                    created.Changed += LibrarySourceChanged;
                    created.Deleted += LibrarySourceChanged;
                    created.Renamed += LibrarySourceRenamed;
                    created.Error += LibraryWatcherError;
                    created.EnableRaisingEvents = true;
                    return created;
                }
                catch
                {
                    created.Dispose();
                    throw;
                }
            });
        }
        catch (Exception error)
        {
            Trace.TraceWarning($"Bibliotheekwatcher niet gestart: {root}\n{error}");
            return;
        }
        lock (synchronizationLock)
        {
            if (watcherGeneration == generation && libraryWatcher is null &&
                string.Equals(synchronizedRoot, root, StringComparison.OrdinalIgnoreCase))
            {
                libraryWatcher = watcher;
                watcher = null;
                // Changes made while no watcher ran were not seen, so a synchronization follows.
                if (watcherHadGap)
                {
                    watcherHadGap = false;
                    RequestLibrarySynchronization(root, DateTimeOffset.UtcNow);
                }
            }
        }
        watcher?.Dispose();
    }
}
