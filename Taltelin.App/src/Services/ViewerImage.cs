/*
 * Loads bitmaps for the photo viewer through a shared decode per photo source and a cache checked
 * by file version, expiry and resolution. LoadRequestedAsync first serves a cached image large
 * enough for the asked edge. Otherwise it joins the running request for the same source, or waits
 * out one that is cancelled, smaller or for an older file version and then tries again. Callers
 * share a Request by counting Users, and the last one to leave an unfinished request cancels it.
 * The cache, recent, requests and the counts are all read and changed under a lock on the cache
 * dictionary.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Media.Imaging;
using Taltelin.Core.Models;

namespace Taltelin.App.Services;

public interface IViewerImageLoader
{
    Task<BitmapSource?> LoadAsync(Photo photo, CancellationToken cancellationToken);

    /// <summary>
    /// Default: cancellation is turned into null only when the caller's own token asked for it, and
    /// a missing file or folder is reported and gives null; any other failure propagates.
    /// </summary>
    async Task<BitmapSource?> TryLoadAsync(Photo photo, CancellationToken cancellationToken)
    {
        try
        {
            return await LoadAsync(photo, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            await ImageLoadDiagnostics.ReportAsync(photo, exception);
            return null;
        }
    }

    /// <summary>
    /// The default ignores the edge and loads at whatever size LoadAsync gives.
    /// </summary>
    Task<BitmapSource?> TryLoadAsync(Photo photo, int maximumEdge, CancellationToken cancellationToken)
        => TryLoadAsync(photo, cancellationToken);

    void Invalidate(Photo photo) { }
}

public sealed partial class ViewerImageLoader : IViewerImageLoader
{
    private sealed class Request
    {
        /// <summary>
        /// Shared by every caller of the request; the last caller leaving early cancels it, and
        /// Invalidate cancels it too.
        /// </summary>
        public readonly CancellationTokenSource Cancellation = new();
        /// <summary>
        /// Continuations run asynchronously, so completing the task does not run the awaiting
        /// callers inline.
        /// </summary>
        public readonly TaskCompletionSource<BitmapSource?> Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int Users;
        public readonly int MaximumEdge;
        public readonly string Version;
        public bool Completed;

        public Request(int maximumEdge, string version)
        {
            MaximumEdge = maximumEdge;
            Version = version;
            // Runs only for a faulted task and reads its exception, so a fault no caller awaited
            // is still marked observed.
            Completion.Task.ContinueWith(
                task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    private readonly Dictionary<string, ImageCacheEntry> cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<string> recent = [];
    private readonly Dictionary<string, Request> requests = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<Photo, int, CancellationToken, Task<BitmapSource?>> decode;
    private readonly TimeProvider clock;
    /// <summary>
    /// At most two at a time, both free at the start.
    /// </summary>
    private readonly SemaphoreSlim decoders = new(2, 2);
    /// <summary>
    /// 128 times 1,048,576 bytes, that is 128 MiB.
    /// </summary>
    private readonly long maximumCacheBytes = 128L * 1_048_576;
    private const int Capacity = 4;

    public ViewerImageLoader()
    {
        decode = (photo, edge, token) => ImageDecoder.TryLoadAsync(photo, edge, token);
        clock = TimeProvider.System;
    }

    internal ViewerImageLoader(
        Func<Photo, CancellationToken, Task<BitmapSource?>> decode, TimeProvider? clock = null)
        : this((photo, _, token) => decode(photo, token), clock, 128L * 1_048_576)
    {
    }

    internal ViewerImageLoader(
        Func<Photo, int, CancellationToken, Task<BitmapSource?>> decode,
        TimeProvider? clock = null,
        long maximumCacheBytes = 128L * 1_048_576)
    {
        // The async wrapper turns a synchronous throw from the given decode into a faulted task.
        this.decode = async (photo, edge, token) => await decode(photo, edge, token);
        this.clock = clock ?? TimeProvider.System;
        this.maximumCacheBytes = maximumCacheBytes;
    }

    /// <summary>
    /// Size and write time together; a changed file yields a new string, so its cache entry and
    /// request no longer match.
    /// </summary>
    private static string Version(Photo photo) => $"{photo.FileSize}:{photo.LastWriteTimeUtc?.Ticks}";

    public void Invalidate(Photo photo)
    {
        lock (cache)
        {
            // Removing and cancelling under one lock keeps a caller from picking up the stale
            // entry or request in between.
            cache.Remove(photo.SourceUri);
            recent.Remove(photo.SourceUri);
            if (requests.TryGetValue(photo.SourceUri, out var request)) request.Cancellation.Cancel();
        }
    }
    public async Task<BitmapSource?> LoadAsync(Photo photo, CancellationToken cancellationToken)
    {
        // Uses a 2560 edge and throws on cancellation; a null result without cancellation becomes
        // FileNotFoundException.
        var loaded = await LoadRequestedAsync(
            photo, 2560, cancellationToken, true);
        cancellationToken.ThrowIfCancellationRequested();
        return loaded ?? throw new FileNotFoundException(
            "Het fotobestand of de bovenliggende map is niet beschikbaar.", photo.SourceUri);
    }
    public Task<BitmapSource?> TryLoadAsync(Photo photo, CancellationToken cancellationToken)
        => TryLoadAsync(photo, 2560, cancellationToken);

    public Task<BitmapSource?> TryLoadAsync(Photo photo, int maximumEdge, CancellationToken cancellationToken)
        => LoadRequestedAsync(photo, maximumEdge, cancellationToken, false);

    private async Task<BitmapSource?> LoadRequestedAsync(
        Photo photo,
        int maximumEdge,
        CancellationToken cancellationToken,
        bool throwOnCancellation)
    {
        // The edge must be positive; zero or less throws.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumEdge);
        var uri = photo.SourceUri;
        var version = Version(photo);
        Request request;
        while (true)
        {
            if (cancellationToken.IsCancellationRequested) return Cancelled(cancellationToken, throwOnCancellation);
            bool created;
            bool restart;
            lock (cache)
            {
                if (cache.TryGetValue(uri, out var entry) &&
                    entry.ExpiresAt > clock.GetUtcNow() && entry.Version == version)
                {
                    // The source height is derived from the cached image's shape. Example: source
                    // width 4000 and a 0.75 height-to-width ratio give 3000.
                    var sourceWidth = ImageDecoder.GetOriginalPixelWidth(entry.Image);
                    var sourceHeight = entry.Image.Height / entry.Image.Width * sourceWidth;
                    // Good enough when its longer side reaches the smaller of the asked edge and
                    // the source's longer side, less 1 for rounding. Example: a 4000 by 3000
                    // source asked at 2560 accepts a cached 2560 by 1920.
                    if (Math.Max(entry.Image.PixelWidth, entry.Image.PixelHeight) >= Math.Min(maximumEdge, Math.Max(sourceWidth, sourceHeight)) - 1)
                    {
                        // Moves the source to the front of the recent list.
                        recent.Remove(uri);
                        recent.AddFirst(uri);
                        return entry.Image;
                    }
                }
                else { cache.Remove(uri); recent.Remove(uri); }

                created = !requests.TryGetValue(uri, out request!);
                if (created)
                {
                    request = new Request(maximumEdge, version);
                    requests[uri] = request;
                }
                // A newly created request always matches, so only an existing one can force a
                // restart; a restarting caller does not join it.
                restart = request!.Cancellation.IsCancellationRequested ||
                    request.MaximumEdge < maximumEdge ||
                    request.Version != version;
                if (!restart) request.Users++;
            }
            // Only the caller that created the request starts it.
            if (created) RunAsync(photo, request);
            if (!restart) break;
            // The request being replaced is awaited to its end, its failure ignored unless the
            // caller's token was cancelled, and the loop then looks at cache and requests again.
            if (!await ImageLoadWait.UntilCompletedAsync(request.Completion.Task, cancellationToken))
                return Cancelled(cancellationToken, throwOnCancellation);
            try
            {
                await request.Completion.Task;
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested) { }
        }
        try
        {
            if (!await ImageLoadWait.UntilCompletedAsync(request.Completion.Task, cancellationToken))
                return Cancelled(cancellationToken, throwOnCancellation);
            var image = await request.Completion.Task;
            // A request cancelled by another party, such as Invalidate, gives no image to this
            // caller.
            return request.Cancellation.IsCancellationRequested ? Cancelled(cancellationToken, throwOnCancellation) : image;
        }
        finally
        {
            lock (cache)
            {
                // The last user leaving an unfinished request cancels it, so no decode keeps
                // running without a caller.
                if (--request.Users == 0 && !request.Completed) request.Cancellation.Cancel();
            }
        }
    }

    private static BitmapSource? Cancelled(CancellationToken token, bool throwOnCancellation) =>
        throwOnCancellation
            ? throw new OperationCanceledException(token.IsCancellationRequested ? token : new CancellationToken(true))
            : null;
}
