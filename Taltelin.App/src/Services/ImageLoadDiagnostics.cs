/*
 * Records image load failures in the trace output and in a log file under local application data.
 * Each report is written on the thread pool, one at a time through a shared semaphore, and the
 * file rotates once it reaches 1 MiB.
 */
using System.Diagnostics;
using System.IO;
using System.Security;
using Taltelin.Core.Models;

namespace Taltelin.App.Services;

/// <summary>Schrijft decoderfouten naar de trace en naar een begrensd logbestand.</summary>
internal static class ImageLoadDiagnostics
{
   internal static string LogPath =>
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
         "Taltelin", "Logs", "image-errors.log");

   internal static async Task ReportAsync(Photo photo, Exception error, string? logPath = null)
   {
      string message = $"{DateTimeOffset.UtcNow:O} File: {photo.FilePath}\nSource: {photo.SourceUri}\n" +
         error + "\n\n";
      Trace.WriteLine(message);
      await Task.Run(async () =>
      {
         await gate.WaitAsync().ConfigureAwait(false);
         try
         {
            string path = logPath ?? LogPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (File.Exists(path) && new FileInfo(path).Length >= 1024 * 1024)
               File.Move(path, path + ".1", overwrite: true);
            await File.AppendAllTextAsync(path, message).ConfigureAwait(false);
         }
         catch (Exception logFailure) when (logFailure is IOException or UnauthorizedAccessException or SecurityException)
         {
            // Logging failures go only to the trace and never reach the caller.
            Trace.WriteLine("Image logging failed: " + logFailure);
         }
         finally
         {
            gate.Release();
         }
      }).ConfigureAwait(false);
   }

   /// <summary>
   /// Static, so every report waits for the one writer, whatever its log path.
   /// </summary>
   private static readonly SemaphoreSlim gate = new(1, 1);
}
