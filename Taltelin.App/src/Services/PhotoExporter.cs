/*
 * Exports edited photos one at a time into a chosen folder as JPEG or PNG files. ExportAsync
 * checks the folder once with ValidateDestination, then for each photo reads the source, renders
 * its edits, limits the size, writes a temporary file in that folder and renames it to a free
 * final name. An error for one photo is recorded and the loop moves on, and progress is reported
 * after each photo. Once cancellation is requested, the remaining photos are not processed.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Taltelin.Core.Models;
namespace Taltelin.App.Services;
/// <summary>
/// A MaximumEdge of 0 turns off downscaling, and Quality is used only by the JPEG encoder.
/// </summary>
public sealed record ExportSettings(string Destination, string Format = "JPEG", int Quality = 100, int MaximumEdge = 0);
public sealed record ExportProgress(int Completed, int Total);
public sealed record ExportFailure(string Path, string Reason);
public sealed record ExportResult(int Succeeded, IReadOnlyList<ExportFailure> Failures, bool Canceled);
public sealed class PhotoExporter
{
    /// <summary>
    /// Walks from the full path up through every parent to the root, and rejects the path if any
    /// level is missing or is a reparse point such as a symbolic link or junction.
    /// </summary>
    public static string ValidateDestination(string destination)
    {
        if (string.IsNullOrWhiteSpace(destination) || !Path.IsPathFullyQualified(destination))
            throw new IOException("Kies een volledige, bestaande doelmap.");
        var destinationPath = Path.GetFullPath(destination);
        for (var directory = new DirectoryInfo(destinationPath); directory != null; directory = directory.Parent)
            if (!directory.Exists || (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("De doelmap is niet bereikbaar of bevat een verwijzing naar een andere locatie.");
        return destinationPath;
    }

    public async Task<ExportResult> ExportAsync(IReadOnlyList<Photo> photos, ExportSettings settings, IProgress<ExportProgress>? progress, CancellationToken token)
    {
        // An invalid destination throws out of ExportAsync here, before any photo is processed,
        // instead of becoming a per-photo failure.
        var destination = await Task.Run(() => ValidateDestination(settings.Destination), token);
        var failures = new List<ExportFailure>();
        var succeeded = 0;
        foreach (var photo in photos)
        {
            if (!token.IsCancellationRequested)
            {
                string? temporary = null;
                try
                {
                    var source = await ExportSourceReader.ReadSourceAsync(photo, token);
                    // A photo skipped here counts neither as a success nor as a failure, and
                    // continue also skips its progress report.
                    if (source == null || token.IsCancellationRequested)
                        continue;
                    await Task.Run(() =>
                    {
                        var rendered = PhotoPreviewRenderer.TryRender(source, photo.Edits, false, token);
                        if (rendered == null || token.IsCancellationRequested)
                            return;
                        // Converts rendered sizes back to source pixels using the source's
                        // pixels-per-unit ratio; for example, a source 3000 pixels and 1440 units
                        // wide, rendered at 720 units, gives 1500 pixels.
                        var pixelWidth = Math.Max(1, (int)Math.Round(rendered.Width * source.PixelWidth / source.Width));
                        var pixelHeight = Math.Max(1, (int)Math.Round(rendered.Height * source.PixelHeight / source.Height));
                        // The scale never exceeds 1, so small images are not enlarged; a 6000 by
                        // 4000 image with MaximumEdge 2000 becomes 2000 by 1333.
                        var scale = settings.MaximumEdge == 0 ? 1d : Math.Min(1, settings.MaximumEdge / (double)Math.Max(pixelWidth, pixelHeight));
                        var width = Math.Max(1, (int)Math.Round(pixelWidth * scale));
                        var height = Math.Max(1, (int)Math.Round(pixelHeight * scale));
                        var visual = new DrawingVisual();
                        using (var drawing = visual.RenderOpen())
                        {
                            // JPEG keeps no alpha, so transparent areas are placed over white.
                            if (settings.Format == "JPEG")
                                drawing.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
                            drawing.DrawImage(rendered, new Rect(0, 0, width, height));
                        }
                        // At 96 DPI one drawing unit equals one pixel, so the bitmap matches the
                        // rectangle drawn above.
                        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                        bitmap.Render(visual);
                        // Any format other than "PNG" is encoded as JPEG.
                        BitmapEncoder encoder = settings.Format == "PNG" ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = settings.Quality };
                        encoder.Frames.Add(BitmapFrame.Create(bitmap));
                        if (token.IsCancellationRequested)
                            return;
                        // Checked again because the folder may change while rendering.
                        ValidateDestination(destination);
                        // Writing in the destination itself keeps the later move a rename within
                        // one folder, and CreateNew never overwrites an existing file.
                        temporary = Path.Combine(destination, $".taltelin-export-{Guid.NewGuid():N}.tmp");
                        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            encoder.Save(stream);
                            stream.Flush(true);
                        }
                        if (token.IsCancellationRequested)
                            return;
                        var baseName = Path.GetFileNameWithoutExtension(photo.FileName);
                        // An exception here still reaches the finally block, which removes the
                        // temporary file.
                        if (string.IsNullOrWhiteSpace(baseName) || baseName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                            throw new IOException("De bestandsnaam is ongeldig.");
                        var extension = settings.Format == "PNG" ? ".png" : ".jpg";
                        for (var index = 0; ; index++)
                        {
                            if (token.IsCancellationRequested)
                                return;
                            // Produces "name.jpg", then "name (1).jpg", "name (2).jpg" and so on.
                            var output = Path.Combine(destination, $"{baseName}{(index == 0 ? "" : $" ({index})")}{extension}");
                            ValidateDestination(destination);
                            try
                            {
                                File.Move(temporary!, output, false);
                                break;
                            }
                            catch (IOException) when (File.Exists(output) || Directory.Exists(output)) { }
                        }
                        // Cleared so the finally block does not delete the moved file; early
                        // returns leave it set, so the temporary file is removed.
                        temporary = null;
                        succeeded++;
                    });
                }
                catch (Exception exception)
                {
                    failures.Add(new ExportFailure(photo.FileName, exception.Message));
                }
                finally
                {
                    if (temporary != null)
                        try { File.Delete(temporary); } catch (IOException) { }
                }
            }
            progress?.Report(new ExportProgress(succeeded + failures.Count, photos.Count));
        }
        return new ExportResult(succeeded, failures, token.IsCancellationRequested);
    }
}
