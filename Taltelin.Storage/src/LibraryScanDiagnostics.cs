/*
 * Records scan failures by writing each one to trace output and appending it to a log file under
 * local application data. When the log cannot be written, a user-facing message is returned
 * instead of null. A lock serializes file writes within the process.
 */
using System.Diagnostics;

namespace Taltelin.Storage;

internal sealed record LibraryScanError(
    string Path,
    string Operation,
    Exception? Error,
    string? Reason = null);

internal static class LibraryScanDiagnostics
{
    private static readonly object gate = new();

    internal static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Taltelin", "Logs", "scan-errors.log");

    internal static string? Report(LibraryScanError error) => Write(error, LogPath);

    internal static string? Write(LibraryScanError error, string path)
    {
        // Entries start with a round-trip UTC timestamp, followed by the reason and the exception
        // on separate lines, and end with a blank line; a null reason or error prints as an empty
        // line.
        string line =
            $"{DateTimeOffset.UtcNow:O} {error.Operation}: {error.Path}\n{error.Reason}\n{error.Error}\n\n";
        Trace.WriteLine(line);
        lock (gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // At 1,048,576 bytes the log is moved to ".1", overwriting any older copy. The
                // size is checked before appending, so a file can exceed the limit by one entry.
                if (File.Exists(path) && new FileInfo(path).Length >= 1_048_576)
                {
                    File.Move(path, path + ".1", overwrite: true);
                }

                File.AppendAllText(path, line);
                return null;
            }
            catch (Exception logError) when (logError is IOException or UnauthorizedAccessException or
                System.Security.SecurityException)
            {
                Trace.WriteLine($"Scan logging failed: {logError}");
                return $"Het logbestand kon niet worden opgeslagen: {path}. " +
                    $"{logError.Message} De scandetails zijn hieronder wel beschikbaar.";
            }
        }
    }
}
