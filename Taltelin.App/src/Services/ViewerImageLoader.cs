using System.Windows.Media.Imaging;
using Taltelin.Core.Models;

namespace Taltelin.App.Services;

public sealed partial class ViewerImageLoader
{
    /// <summary>
    /// Decodes one request in a decoder slot, caches the image and completes the request. Every outcome
    /// ends in the completion, so nothing escapes this async void.
    /// </summary>
    private async void RunAsync(Photo photo, Request request)
    {
        var token = request.Cancellation.Token;
        var entered = false;
        BitmapSource? image = null;
        Exception? failure = null;
        try
        {
            entered = await ImageLoadWait.TryEnterAsync(decoders, token);
            if (entered) image = await decode(photo, request.MaximumEdge, token);
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            if (entered) decoders.Release();
        }
        lock (cache)
        {
            // Checked under the lock Invalidate takes, so an invalidated load stores nothing.
            if (image is not null && !token.IsCancellationRequested)
            {
                cache[photo.SourceUri] = new ImageCacheEntry(image, clock.GetUtcNow() + ImageCacheEntry.Lifetime, request.Version);
                recent.Remove(photo.SourceUri);
                recent.AddFirst(photo.SourceUri);
                // The least recently used images go first, until both the count and the bytes fit.
                var bytes = cache.Values.Sum(entry => Bytes(entry.Image));
                while (recent.Count > Capacity || recent.Count > 0 && bytes > maximumCacheBytes)
                {
                    bytes -= Bytes(cache[recent.Last!.Value].Image);
                    cache.Remove(recent.Last.Value);
                    recent.RemoveLast();
                }
            }
            request.Completed = true;
            // A newer request may already hold the key once this one was superseded.
            if (requests.TryGetValue(photo.SourceUri, out var current) && current == request)
                requests.Remove(photo.SourceUri);
        }
        if (token.IsCancellationRequested) request.Completion.TrySetResult(null);
        else if (failure is not null) request.Completion.TrySetException(failure);
        else request.Completion.TrySetResult(image);
    }

    private static long Bytes(BitmapSource image) => (long)image.PixelWidth * image.PixelHeight * ((image.Format.BitsPerPixel + 7) / 8);
}
