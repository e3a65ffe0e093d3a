using System.Collections.Concurrent;
using System.IO;
using Taltelin.Core.Models;

namespace Taltelin.Storage;

/// <summary>A failed metadata save for one directory.</summary>
public sealed record MetadataSaveError(string DirectoryPath, Exception Error);

/// <summary>
/// Serializes and coalesces metadata per directory. This prevents the debounce timer from
/// starting overlapping read-modify-write operations for the same directory.
/// </summary>
public sealed class PhotoMetadataSaveQueue : IDisposable
{
    public const int SaveDelayMilliseconds = 1000;
    private readonly object sync = new();
    /// <summary>
    /// Directories compare case-insensitively, as do file names in Pending. Folders are never
    /// removed, so each one keeps its gate and its error.
    /// </summary>
    private readonly Dictionary<string, Folder> folders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<string, IReadOnlyDictionary<string, PhotoMetadata>, CancellationToken, Task> save;
    private readonly int delayMilliseconds;
    private long revision; // protected by sync; orders concurrently submitted batches
    private bool disposed;

    public event EventHandler? StateChanged;

    /// <summary>
    /// save receives the directory and a file-name-to-metadata batch; a null field was not set by
    /// any pending call.
    /// </summary>
    internal PhotoMetadataSaveQueue(
        Func<string, IReadOnlyDictionary<string, PhotoMetadata>, CancellationToken, Task> save,
        int delayMilliseconds)
    {
        this.save = save;
        this.delayMilliseconds = delayMilliseconds;
    }

    public bool HasPendingChanges
    {
        get { lock (sync) return folders.Values.Any(folder => folder.Pending.Count > 0); }
    }

    public IReadOnlyList<MetadataSaveError> Errors
    {
        get
        {
            lock (sync)
            {
                return folders.Where(entry => entry.Value.Error is not null)
                    .Select(entry => new MetadataSaveError(entry.Key, entry.Value.Error!))
                    .ToArray();
            }
        }
    }

    public void SetFavorite(string path, bool favorite) =>
        SetMetadata(path, new PhotoMetadata(IsFavorite: favorite));

    public void SetEdits(string path, PhotoEditSettings edits) =>
        SetMetadata(path, new PhotoMetadata(Edits: edits));

    public void SetMetadata(string path, PhotoMetadata metadata)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Een volledig fotopad is vereist.", nameof(path));
        // Normalising lets different spellings of one path share a folder and a pending entry.
        path = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(path)!;
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!folders.TryGetValue(directory, out var folder))
            {
                folder = new Folder();
                folders.Add(directory, folder);
            }

            var name = Path.GetFileName(path);
            // With nothing pending, existing is the default tuple and each unspecified field stays
            // null.
            folder.Pending.TryGetValue(name, out var existing);

            // Preserve a concurrently changed unspecified field when merging into an already pending save.
            var combined = new PhotoMetadata(
                metadata.IsFavorite ?? existing.Metadata?.IsFavorite,
                metadata.Edits ?? existing.Metadata?.Edits);
            folder.Pending[name] = (combined, ++revision);
            // Debounce: every change restarts the folder's delay, so a single save runs
            // delayMilliseconds after the last change in that folder.
            folder.Delay?.Cancel();
            folder.Delay?.Dispose();
            folder.Delay = new CancellationTokenSource();
            // Not awaited. Cancellation is swallowed in SaveLaterAsync, and save failures are
            // recorded in Folder.Error.
            _ = SaveLaterAsync(directory, folder, folder.Delay.Token);
        }
    }

    private async Task SaveLaterAsync(string directory, Folder folder, CancellationToken token)
    {
        try
        {
            await Task.Delay(delayMilliseconds, token).ConfigureAwait(false);
            await SaveFolderAsync(directory, folder, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    private async Task SaveFolderAsync(string directory, Folder folder, CancellationToken token)
    {
        // The gate makes timer and flush saves for one directory run one at a time. A newer change
        // cancels the token, which also abandons a timer still waiting here.
        await folder.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Take one batch and save it. If the user changed something while saving, save once more.
            Dictionary<string, (PhotoMetadata Metadata, long Revision)> batch;
            lock (sync)
            {
                if (folder.Pending.Count == 0) return;
                // Copied under the lock so SetMetadata can keep changing Pending while the save
                // awaits.
                batch = new Dictionary<string, (PhotoMetadata, long)>(folder.Pending, StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                await save(
                    directory,
                    batch.ToDictionary(item => item.Key, item => item.Value.Metadata,
                        StringComparer.OrdinalIgnoreCase),
                    token).ConfigureAwait(false);
                lock (sync)
                {
                    folder.Error = null;
                    foreach (var item in batch)
                    {
                        if (!folder.Pending.TryGetValue(item.Key, out var latest)) continue;
                        // Remove only this batch. A changed field from another partial update in the same
                        // non-atomic batch remains queued until its independent revision is saved.
                        var unsaved = new PhotoMetadata(
                            latest.Metadata.IsFavorite == item.Value.Metadata.IsFavorite ? null : latest.Metadata.IsFavorite,
                            latest.Metadata.Edits == item.Value.Metadata.Edits ? null : latest.Metadata.Edits);
                        if (unsaved.IsEmpty) folder.Pending.Remove(item.Key);
                        else folder.Pending[item.Key] = (unsaved, latest.Revision);
                    }
                }
                // Raised outside the lock, and only after a successful save.
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !token.IsCancellationRequested)
            {
                // Pending is left untouched, so the next timer or flush retries the whole batch. A
                // cancelled save is no error: the change or flush that cancelled it saves again.
                lock (sync) folder.Error = exception;
            }
        }
        finally { folder.Gate.Release(); }
    }

    public async Task<bool> FlushAsync(CancellationToken token = default)
    {
        // Each directory may already have a timer task that observes its cancellation. Saving takes
        // the same per-directory gate before reading pending changes, so those timers cannot save
        // again and create duplicate work.
        // Because more edits may arrive while the last folder is being saved, keep draining until no
        // changes remain. A persistent failure leaves its folder's changes pending, so stop retrying it.
        do
        {
            KeyValuePair<string, Folder>[] snapshot;
            lock (sync)
            {
                // Folders added during this pass are picked up by the next loop iteration.
                snapshot = folders.ToArray();
                // Cancel debounce timers for all folders. The per-folder gate still prevents concurrent saves.
                foreach (var folder in folders.Values) folder.Delay?.Cancel();
            }
            await Task.WhenAll(snapshot.Select(entry => SaveFolderAsync(entry.Key, entry.Value, token))).ConfigureAwait(false);
            if (Errors.Count > 0) return false;
        } while (HasPendingChanges);
        return true;
    }

    /// <summary>
    /// Pending changes are not written here, so flush first to keep them. Later SetMetadata calls
    /// throw.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            disposed = true;
            foreach (var folder in folders.Values) { folder.Delay?.Cancel(); folder.Delay?.Dispose(); }
        }
    }

    private sealed class Folder
    {
        public Dictionary<string, (PhotoMetadata Metadata, long Revision)> Pending { get; } = new(StringComparer.OrdinalIgnoreCase);
        public CancellationTokenSource? Delay;
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public Exception? Error;
    }
}
