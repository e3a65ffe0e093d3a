/*
 * Scans a library root on the thread pool and returns a snapshot, allowing only one scan per
 * instance at a time. The public constructor uses the real file system and the diagnostics log.
 * The internal constructors let enumeration, attribute reads, error reporting and EXIF reading be
 * replaced.
 */
using Taltelin.Core;
using Taltelin.Core.Models;

namespace Taltelin.Storage;

public interface ILibraryScanner
{
    Task<LibrarySnapshot> ScanAsync(
        string root, IProgress<LibraryScanProgress>? progress, CancellationToken cancellationToken);

    /// <summary>
    /// The default body ignores previous, so an implementer only has to provide the three-argument
    /// overload.
    /// </summary>
    Task<LibrarySnapshot> ScanAsync(
        string root, IProgress<LibraryScanProgress>? progress, CancellationToken cancellationToken,
        LibrarySnapshot? previous = null) =>
        ScanAsync(root, progress, cancellationToken);
}

public sealed partial class LibraryScanner : ILibraryScanner
{
    private readonly LibraryScanExclusions exclusions;
    private readonly PhotoMetadataStore metadata = new();
    private readonly Func<DirectoryInfo, IEnumerable<FileSystemInfo>> enumerate;
    private readonly Func<FileSystemInfo, FileAttributes> readAttributes;
    private readonly Func<LibraryScanError, string?> reportError;
    private readonly Func<string, CancellationToken, PhotoExif?>? readExif;
    /// <summary>
    /// A single slot, so at most one scan per instance runs at once.
    /// </summary>
    private readonly SemaphoreSlim scanGate = new(1, 1);

    public LibraryScanner(
        LibraryScanExclusions? exclusions = null,
        Func<string, CancellationToken, PhotoExif?>? readExif = null)
        : this(exclusions, folder => folder.EnumerateFileSystemInfos(), entry => entry.Attributes,
            LibraryScanDiagnostics.Report, readExif)
    {
    }

    /// <summary>
    /// Adapts a reporter that returns nothing; it always returns null, meaning no log-failure
    /// message.
    /// </summary>
    internal LibraryScanner(
        LibraryScanExclusions? exclusions,
        Func<DirectoryInfo, IEnumerable<FileSystemInfo>> enumerate,
        Func<FileSystemInfo, FileAttributes> readAttributes,
        Action<LibraryScanError> reportError) : this(
            exclusions, enumerate, readAttributes, error =>
            {
                reportError(error);
                return null;
            })
    {
    }

    internal LibraryScanner(
        LibraryScanExclusions? exclusions,
        Func<DirectoryInfo, IEnumerable<FileSystemInfo>> enumerate,
        Func<FileSystemInfo, FileAttributes> readAttributes,
        Func<LibraryScanError, string?> reportError,
        Func<string, CancellationToken, PhotoExif?>? readExif = null)
    {
        // A null argument falls back to the default exclusions.
        this.exclusions = exclusions ?? LibraryScanExclusions.Default;
        this.enumerate = enumerate;
        this.readAttributes = readAttributes;
        this.reportError = reportError;
        this.readExif = readExif;
    }

    public Task<LibrarySnapshot> ScanAsync(
        string root, IProgress<LibraryScanProgress>? progress, CancellationToken cancellationToken) =>
        ScanAsync(root, progress, cancellationToken, null);

    public async Task<LibrarySnapshot> ScanAsync(
        string root, IProgress<LibraryScanProgress>? progress, CancellationToken cancellationToken,
        LibrarySnapshot? previous)
    {
        // A cancelled/superseded scan can continue briefly in the background; never let it
        // share metadata state with the replacement scan.
        var work = Task.Run(async () =>
        {
            // If cancellation happens during this wait, the exception is thrown before the try, so
            // the finally never releases a slot it did not take.
            await scanGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { return Scan(root, progress, cancellationToken, previous); }
            catch (Exception error) when (IsFileAccessError(error))
            {
                // When the caller has already cancelled, a file-access failure surfaces as
                // cancellation and is not reported.
                cancellationToken.ThrowIfCancellationRequested();
                reportError(new LibraryScanError(root, "Bibliotheek openen", error));
                throw;
            }
            finally { scanGate.Release(); }
        });
        // With caller cancellation, a traversal already blocked in filesystem metadata can
        // finish later. Keep that task observed so its background failure is not unobserved.
        _ = work.ContinueWith(
            task => _ = task.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // On cancellation the caller returns at once, while the work may still hold the gate until
        // it finishes; a following scan waits for that.
        return await work.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static bool IsFileAccessError(Exception error) => error is IOException or
        UnauthorizedAccessException or System.Security.SecurityException;
}
