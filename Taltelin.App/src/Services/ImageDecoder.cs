/*
 * Decodes a downscaled, orientation-corrected preview of a photo from a pack resource or a file
 * path, off the calling thread. A delay-created decoder first reads the orientation and the
 * original size. The same stream is then rewound and decoded with only its longer stored side
 * capped, and a mirror or rotation transform is applied. The pre-scaling width, adjusted for
 * rotation, travels with the bitmap in an attached property. TryLoadAsync reports cancellation and
 * missing sources as null, and LoadAsync turns that null into an exception.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net;
using Taltelin.Core.Models;
using Microsoft.Win32.SafeHandles;

namespace Taltelin.App.Services;

/// <summary>Decodeert begrensde previews uit embedded WPF packs of lokale bestanden.</summary>
internal static class ImageDecoder
{
   /// <summary>
   /// A default of 0 means unset, and GetOriginalPixelWidth then falls back to the bitmap's own
   /// pixel width.
   /// </summary>
   private static readonly DependencyProperty OriginalPixelWidthProperty =
      DependencyProperty.RegisterAttached("OriginalPixelWidth", typeof(int), typeof(ImageDecoder), new(0));

   internal static int GetOriginalPixelWidth(BitmapSource image) =>
      image.GetValue(OriginalPixelWidthProperty) is int width && width > 0 ? width : image.PixelWidth;

   public static async Task<BitmapSource> LoadAsync(
      Photo photo,
      int maximumEdge,
      CancellationToken token,
      Func<Stream>? openStream = null)
   {
      BitmapSource? image = await TryLoadAsync(photo, maximumEdge, token, openStream).ConfigureAwait(false);
      // After cancellation a null result throws OperationCanceledException. Otherwise null means
      // the source was missing.
      token.ThrowIfCancellationRequested();
      return image ?? throw new FileNotFoundException("Het fotobestand of de bovenliggende map is niet beschikbaar.", photo.SourceUri);
   }

   internal static async Task<BitmapSource?> TryLoadAsync(
      Photo photo,
      int maximumEdge,
      CancellationToken token,
      Func<Stream>? openStream = null)
   {
      if (token.IsCancellationRequested) return null;
      string uri = photo.SourceUri;
      // A pack resource that doesn't exist throws here, outside the try, so it reaches the caller
      // rather than becoming null.
      Stream? resource = uri.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)
         ? Application.GetResourceStream(new(uri))?.Stream ?? throw new FileNotFoundException(uri)
         : null;

      try
      {
         return await Task.Run<BitmapSource?>(() =>
         {
            if (token.IsCancellationRequested) return null;
            // File sources open inside the task, from the given factory or else TryOpenSource.
            // Pack resources skip this.
            Stream? source = resource is null ? openStream?.Invoke() ?? TryOpenSource(uri) : null;
            try
            {
               if (resource is null && source is null) return null;
               Stream metadataStream = resource ?? source!;
               if (token.IsCancellationRequested) return null;
               // DelayCreation reads only the header and metadata of the first frame, not its
               // pixels.
               BitmapFrame metadataFrame = BitmapDecoder.Create(
                  metadataStream,
                  BitmapCreateOptions.DelayCreation,
                  BitmapCacheOption.None).Frames[0];
               ushort orientation = ReadOrientation(metadataFrame);
               if (token.IsCancellationRequested) return null;
               int originalWidth = metadataFrame.PixelWidth;
               int originalHeight = metadataFrame.PixelHeight;
               // The real decode reuses this stream, so it must be seekable.
               metadataStream.Position = 0;

               var image = new BitmapImage();
               image.BeginInit();
               image.StreamSource = metadataStream;
               // OnLoad decodes during EndInit, which lets both streams be disposed afterwards.
               image.CacheOption = BitmapCacheOption.OnLoad;
               // WPF decodeert hierdoor de beeldas direct in plaats van eerst de hele foto op ware grootte.
               if (originalWidth >= originalHeight)
                  image.DecodePixelWidth = Math.Min(maximumEdge, originalWidth);
               else
                  image.DecodePixelHeight = Math.Min(maximumEdge, originalHeight);
               // Example: 4000×3000 with maximumEdge 1024 decodes 1024 wide, and WPF scales the
               // height to 768. 3000×4000 caps the height at 1024. 800×600 stays 800 wide, since
               // Min prevents upscaling.
               image.EndInit();
               image.SetValue(OriginalPixelWidthProperty, originalWidth);
               // Frozen so that a bitmap built on a pool thread can be used from the UI thread.
               image.Freeze();
               if (token.IsCancellationRequested) return null;
               // ReadOrientation already limits values to 1 to 8, and 1 needs no transform.
               if (orientation is < 2 or > 8) return image;

               // Values 2 to 4 mirror the image or turn it half way, and 5 to 8 swap the axes.
               Matrix matrix = orientation switch
               {
                  2 => new(-1, 0, 0, 1, 0, 0),
                  3 => new(-1, 0, 0, -1, 0, 0),
                  4 => new(1, 0, 0, -1, 0, 0),
                  5 => new(0, 1, 1, 0, 0, 0),
                  6 => new(0, 1, -1, 0, 0, 0),
                  7 => new(0, -1, -1, 0, 0, 0),
                  _ => new(0, -1, 1, 0, 0, 0),
               };
               var transformed = new TransformedBitmap(image, new MatrixTransform(matrix));
               // After an axis swap the displayed width is the original height: 4000×3000 with
               // value 6 records 3000.
               transformed.SetValue(OriginalPixelWidthProperty, orientation >= 5 ? originalHeight : originalWidth);
               transformed.Freeze();
               return token.IsCancellationRequested ? null : transformed;
            }
            finally
            {
               // The file stream is closed inside the task, and a pack resource stream in the
               // outer finally.
               source?.Dispose();
            }
         }).ConfigureAwait(false);
      }
      catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
      {
         // A missing file or folder surfacing during decode gives null, the same as one that could
         // not be opened.
         return null;
      }
      catch (OperationCanceledException) when (token.IsCancellationRequested)
      {
         return null;
      }
      catch (OperationCanceledException e)
      {
         // A cancellation the token didn't request becomes IOException, so callers can't mistake
         // it for their own cancel.
         throw new IOException("De afbeeldingsdecoder stopte zonder annuleringsverzoek.", e);
      }
      finally
      {
         resource?.Dispose();
      }
   }

   /// <summary>
   /// Returns the stored value only when it is a ushort from 1 to 8. Missing metadata, other types
   /// and expected read failures give 1.
   /// </summary>
   internal static ushort ReadOrientation(BitmapFrame frame)
   {
      try
      {
         if (frame.Metadata is BitmapMetadata metadata &&
            metadata.GetQuery("/app1/ifd/{ushort=274}") is ushort orientation &&
            orientation is >= 1 and <= 8)
            return orientation;
      }
      catch (Exception e) when (IsExpectedFailure(e))
      {
      }
      return 1;
   }

   private static FileStream? TryOpenSource(string path)
   {
      // GetFullPath resolves relative input, and the result is put in extended-length form.
      // C:\a.jpg becomes \\?\C:\a.jpg, \\server\share\a.jpg becomes \\?\UNC\server\share\a.jpg,
      // and already-prefixed paths stay as they are.
      string full = Path.GetFullPath(path);
      if (!full.StartsWith(@"\\?\", StringComparison.Ordinal) && !full.StartsWith(@"\\.\", StringComparison.Ordinal))
         full = full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full[2..] : @"\\?\" + full;
      const uint readAccess = 0x80000000, shareRead = 1, shareWrite = 2, shareDelete = 4, openExisting = 3;
      const uint sequentialScan = 0x08000000;
      // Full sharing lets other processes read, write, rename or delete the file while it is open.
      // Sequential scan is a read-ahead hint.
      SafeFileHandle handle = CreateFileW(
         full,
         readAccess,
         shareRead | shareWrite | shareDelete,
         IntPtr.Zero,
         openExisting,
         sequentialScan,
         IntPtr.Zero);
      if (handle.IsInvalid)
      {
         int error = Marshal.GetLastWin32Error();
         handle.Dispose();
         // These two error codes return null, the same as a missing source. Any other failure
         // throws IOException carrying the Win32 error.
         if (error is 2 or 3) return null;
         throw new IOException("Het fotobestand kan niet worden geopend: " + path,
            new Win32Exception(error));
      }
      try
      {
         // The stream takes over the handle and reads synchronously with a 64 KiB buffer. If
         // construction throws, the handle is disposed here.
         return new FileStream(handle, FileAccess.Read, 64 * 1024, false);
      }
      catch
      {
         handle.Dispose();
         throw;
      }
   }

   [DllImport("kernel32.dll", EntryPoint = "CreateFileW", ExactSpelling = true, SetLastError=true, CharSet=CharSet.Unicode)]
   private static extern SafeFileHandle CreateFileW(string path, uint access, uint share,
      IntPtr security, uint creation, uint flags, IntPtr template);

   /// <summary>
   /// Serves as the filter for failures to swallow or report. The is-checks also match subclasses
   /// such as FileNotFoundException.
   /// </summary>
   public static bool IsExpectedFailure(Exception e) =>
      e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException
         or FormatException or WebException or COMException or SecurityException;
}
