/*
 * Loads thumbnail bitmaps into a case-insensitive in-memory cache of at most 96 entries, ordered
 * least-recently-used by `recent` and expiring after ImageCacheEntry.Lifetime, with an optional
 * disk cache behind it. Callers of LoadAsync or TryLoadAsync share one Request per key and mode,
 * where ":online" may decode the source file and ":offline" uses only cached data. A reference
 * count decides when that shared work is cancelled or its token disposed. RunAsync runs the load,
 * optionally through the disk cache, and LoadCoreAsync reads from disk, decodes, writes a JPEG
 * back and inserts the result. All dictionaries and the list are guarded by lock(cache), and
 * decoding is limited by a semaphore that is static and therefore shared by every instance.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Taltelin.Core.Models;
using Taltelin.Imaging;
using Taltelin.Storage;

namespace Taltelin.App.Services;

// Keeps only thumbnail-sized bitmaps decoded while a passage is open and
// requests a bounded number of images so a long library never floods memory.
public sealed class ThumbnailImageLoader(ThumbnailDiskCache? diskCache = null)
{
    /// <summary>
    /// The default decoder asks ImageDecoder for a 480-pixel thumbnail straight from the photo
    /// source.
    /// </summary>
    private readonly Func<Photo, CancellationToken, Task<BitmapSource?>> decode =
        static (photo, token) => ImageDecoder.TryLoadAsync(photo, 480, token);

    private readonly TimeProvider clock = TimeProvider.System;

    /// <summary>
    /// Static, so at most two LoadCoreAsync bodies run at once across all loader instances.
    /// </summary>
    private static readonly SemaphoreSlim decoders = new(2, 2);

    /// <summary>
    /// Shared state of one in-flight load: Users counts callers still awaiting it, and Cancellation
    /// is cancelled only when the last caller leaves early or Invalidate is called.
    /// </summary>
    private sealed class Request
    {
        public int Users;
        public readonly CancellationTokenSource Cancellation = new();
        public Task<bool> Work = Task.FromResult(false);
    }

    /// <summary>
    /// Caps both the number of cached bitmaps and the number of concurrent requests.
    /// </summary>
    private const int Capacity = 96;

    private readonly Dictionary<string, Request> requests = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys whose disk copy must be deleted before the next disk read.
    /// </summary>
    private readonly HashSet<string> invalidated = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ImageCacheEntry> cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<string> recent = new();

    internal ThumbnailImageLoader(
        Func<Photo, CancellationToken, Task<BitmapSource?>> decode,
        TimeProvider? clock = null,
        ThumbnailDiskCache? diskCache = null)
        : this(diskCache)
    {
        // The async wrapper makes a decoder that throws synchronously yield a faulted task
        // instead.
        this.decode = async (photo, token) => await decode(photo, token);
        this.clock = clock ?? TimeProvider.System;
    }

    private bool UsesDisk(Photo photo) =>
        diskCache is not null && ThumbnailDiskCache.CanCache(photo);

    /// <summary>
    /// A disk-cacheable photo is keyed by its disk identity and any other photo by its source URI.
    /// </summary>
    private string Key(Photo photo) =>
        UsesDisk(photo) ? ThumbnailDiskCache.Identity(photo) : photo.SourceUri;

    /// <summary>
    /// With allowExpired, an expired entry is still returned and kept; without it, the entry is
    /// dropped on access. A hit moves the key to the front of `recent`.
    /// </summary>
    public bool TryGet(Photo photo, out BitmapSource? image, bool allowExpired = false)
    {
        string key = Key(photo);
        lock (cache)
        {
            image = null;
            if (!cache.TryGetValue(key, out ImageCacheEntry? entry))
                return false;
            if (!allowExpired && entry.ExpiresAt <= clock.GetUtcNow())
            {
                cache.Remove(key);
                recent.Remove(key);
                return false;
            }
            image = entry.Image;
            recent.Remove(key);
            recent.AddFirst(key);
            return true;
        }
    }

    /// <summary>
    /// Drops the memory entry, marks a disk-backed key so its file is deleted on the next load, and
    /// cancels in-flight loads for both modes.
    /// </summary>
    public void Invalidate(Photo photo)
    {
        string key = Key(photo);
        lock (cache)
        {
            cache.Remove(key);
            recent.Remove(key);
            if (UsesDisk(photo)) invalidated.Add(key);
            foreach (string suffix in new[] { ":online", ":offline" })
                if (requests.TryGetValue(key + suffix, out Request? request)) request.Cancellation.Cancel();
        }
    }

    public async Task<bool> LoadAsync(
        Photo photo,
        CancellationToken cancellationToken = default,
        bool allowSource = true)
        => await LoadRequestedAsync(photo, cancellationToken, allowSource, throwOnCancellation: true);

    internal Task<bool> TryLoadAsync(
        Photo photo,
        CancellationToken cancellationToken = default,
        bool allowSource = true)
        => LoadRequestedAsync(photo, cancellationToken, allowSource, throwOnCancellation: false);

    private async Task<bool> LoadRequestedAsync(
        Photo photo,
        CancellationToken cancellationToken,
        bool allowSource,
        bool throwOnCancellation)
    {
        string key = Key(photo);
        // Online and offline loads of the same photo are tracked separately because they can end
        // differently.
        string requestKey = key + (allowSource ? ":online" : ":offline");
        Request request;
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                if (throwOnCancellation) cancellationToken.ThrowIfCancellationRequested();
                return false;
            }
            lock (cache)
            {
                // Offline requests accept an expired entry, because they cannot refresh it anyway.
                // The lock is re-entered here, which Monitor allows.
                if (TryGet(photo, out _, !allowSource)) return true;
                // A cancelled request still in the dictionary is not joined; the loop waits until
                // RunAsync removes it.
                if (requests.TryGetValue(requestKey, out Request? existing) &&
                    !existing.Cancellation.IsCancellationRequested)
                {
                    existing.Users++;
                    request = existing;
                    break;
                }
                // When the key is still held by a cancelled request or 96 requests are active, no
                // new request is created and the loop polls again after 100 ms.
                if (!requests.ContainsKey(requestKey) && requests.Count < Capacity)
                {
                    request = new Request { Users = 1 };
                    requests.Add(requestKey, request);
                    // Work is assigned while the lock is held, so any caller that joins later
                    // always sees the real task.
                    request.Work = RunAsync(photo, request, key, requestKey, allowSource);
                    Request admitted = request;
                    _ = request.Work.ContinueWith(
                        completed =>
                        {
                            // Reading Exception marks a faulted task as observed. The token is
                            // disposed here only if every caller has already left.
                            _ = completed.Exception;
                            lock (cache)
                                if (admitted.Users == 0) admitted.Cancellation.Dispose();
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                    break;
                }
            }
            // Retries after a short delay; the check at the top of the loop handles cancellation.
            await ImageLoadWait.UntilCompletedAsync(Task.Delay(100), cancellationToken);
        }
        try
        {
            // Cancelling this caller leaves the request token exclusively
            // under the last reference's control, so a required decode still
            // completes.
            if (!await ImageLoadWait.UntilCompletedAsync(request.Work, cancellationToken))
            {
                if (throwOnCancellation) cancellationToken.ThrowIfCancellationRequested();
                return false;
            }
            bool loaded = await request.Work;
            // Work can finish with a result after the shared token was cancelled, for example by
            // Invalidate, and that result is then reported as not loaded.
            if (request.Cancellation.IsCancellationRequested)
            {
                if (throwOnCancellation) request.Cancellation.Token.ThrowIfCancellationRequested();
                return false;
            }
            return loaded;
        }
        finally
        {
            lock (cache)
            {
                // With two callers, the first to cancel only drops Users from 2 to 1, so the load
                // continues; the last one cancels unfinished work or disposes the token of
                // finished work.
                if (--request.Users == 0)
                {
                    if (!request.Work.IsCompleted)
                        request.Cancellation.Cancel();
                    else
                        request.Cancellation.Dispose();
                }
            }
        }
    }

    private async Task<bool> RunAsync(
        Photo photo,
        Request request,
        string key,
        string requestKey,
        bool allowSource)
    {
        // Returns to LoadRequestedAsync before any loading runs, so the body never executes inside
        // the caller's lock.
        await Task.Yield();
        try
        {
            if (UsesDisk(photo))
            {
                return await diskCache!.TryWithLoadAsync(async token =>
                {
                    bool ok = await LoadCoreAsync(photo, key, allowSource, token);
                    // A request that was collected but never started leaves
                    // the normal miss/append path uncancelled. Tie that outer
                    // operation to the last viewer's cancellation as well.
                    if (token.IsCancellationRequested) request.Cancellation.Cancel();
                    return ok;
                }, false, request.Cancellation.Token);
            }
            // Without disk caching, the load runs directly under the shared request token.
            return await LoadCoreAsync(photo, key, allowSource, request.Cancellation.Token);
        }
        finally
        {
            // Only one request per key can exist at a time, so this removes the entry belonging to
            // this run.
            lock (cache) requests.Remove(requestKey);
        }
    }

    private async Task<bool> LoadCoreAsync(
        Photo photo,
        string key,
        bool allowSource,
        CancellationToken token)
    {
        bool entered = false;
        try
        {
            // False means the wait was abandoned, and `entered` stays false so the finally block
            // does not release a slot it never took.
            if (!await ImageLoadWait.TryEnterAsync(decoders, token))
                return false;
            entered = true;
            if (token.IsCancellationRequested) return false;
            // Checked again after the wait because another request may have filled the cache
            // meanwhile.
            if (TryGet(photo, out _, !allowSource)) return true;
            BitmapSource? image = null;
            if (UsesDisk(photo))
            {
                bool removeInvalidated;
                lock (cache) removeInvalidated = invalidated.Contains(key);
                if (removeInvalidated)
                {
                    await diskCache!.TryRemoveAsync(photo, token);
                    lock (cache)
                    {
                        // The mark is cleared only when the removal was not cancelled, so an
                        // interrupted deletion is retried next time.
                        if (token.IsCancellationRequested) return false;
                        invalidated.Remove(key);
                    }
                }
                byte[]? bytes = await diskCache!.TryReadAsync(photo, token);
                if (token.IsCancellationRequested) return false;
                // A corrupt disk copy is reported and deleted, and image stays null, so the source
                // is decoded below when allowed.
                if (bytes is not null)
                {
                    try
                    {
                        image = await ImageDecoder.TryLoadAsync(
                            photo,
                            480,
                            token,
                            () => new MemoryStream(bytes, writable: false));
                    }
                    catch (Exception error) when (ImageDecoder.IsExpectedFailure(error))
                    {
                        await ImageLoadDiagnostics.ReportAsync(
                            photo,
                            new InvalidDataException("De lokale miniatuur is beschadigd; deze wordt opnieuw geladen.", error));
                        await diskCache!.TryRemoveAsync(photo, token);
                    }
                }
            }
            if (token.IsCancellationRequested) return false;
            if (image is null)
            {
                // An offline load with no usable disk copy ends here without touching the source.
                if (!allowSource) return false;
                image = await decode(photo, token);
                if (token.IsCancellationRequested) return false;
                if (image is null)
                {
                    await ImageLoadDiagnostics.ReportAsync(
                        photo,
                        new FileNotFoundException(
                            "Het fotobestand of de bovenliggende map is niet beschikbaar.",
                            photo.SourceUri));
                    return false;
                }
                if (UsesDisk(photo))
                {
                    try
                    {
                        BitmapSource pixels = image;
                        // JPEG encoding at quality 85 runs on the thread pool and returns null if
                        // cancellation arrives before or after encoding.
                        byte[]? jpeg = await Task.Run(() =>
                        {
                            if (token.IsCancellationRequested) return null;
                            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                            encoder.Frames.Add(BitmapFrame.Create(pixels));
                            using var stream = new MemoryStream();
                            encoder.Save(stream);
                            return token.IsCancellationRequested ? null : stream.ToArray();
                        });
                        if (jpeg is null || token.IsCancellationRequested)
                            return false;
                        await diskCache!.TryWriteAsync(photo, jpeg, token);
                    }
                    catch (Exception error) when (ImageDecoder.IsExpectedFailure(error))
                    {
                        // A failed disk write is only reported; the decoded bitmap still goes into
                        // the memory cache below.
                        await ImageLoadDiagnostics.ReportAsync(
                            photo,
                            new IOException("De miniatuur kon niet lokaal worden opgeslagen.", error));
                    }
                }
            }
            if (token.IsCancellationRequested) return false;
            lock (cache)
            {
                // Checked again under the lock so that Invalidate cannot cancel between the check
                // and the insert.
                if (token.IsCancellationRequested) return false;
                cache[key] = new ImageCacheEntry(image, clock.GetUtcNow() + ImageCacheEntry.Lifetime);
                recent.Remove(key);
                recent.AddFirst(key);
                // Evicts from the tail of `recent`, the least recently used key, until 96 entries
                // remain.
                while (recent.Count > Capacity)
                {
                    cache.Remove(recent.Last!.Value);
                    recent.RemoveLast();
                }
            }
            return true;
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            await ImageLoadDiagnostics.ReportAsync(photo, error);
            return false;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation of this load's own token is a normal false result.
            return false;
        }
        catch (Exception error)
        {
            // A native decoder can reject a valid pipeline request with its own
            // internal cancellation. Keep that retryable: Viewer/onboarding
            // translate it only after their real cancellation token is set.
            if (error is OperationCanceledException)
            {
                // An OperationCanceledException without a cancelled token is rethrown as an
                // IOException, so callers see a failure instead of a cancellation.
                var failure = new IOException("De afbeeldingsdecoder stopte zonder annuleringsverzoek.", error);
                await ImageLoadDiagnostics.ReportAsync(photo, failure);
                throw failure;
            }
            await ImageLoadDiagnostics.ReportAsync(photo, error);
            throw;
        }
        finally
        {
            if (entered)
                decoders.Release();
        }
    }
}
