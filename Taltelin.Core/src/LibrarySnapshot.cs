namespace Taltelin.Core.Models;

/// <summary>
/// Represents a snapshot of the complete library state at a point in time.
/// </summary>
/// <param name="Albums">
/// The albums currently in the library.
/// </param>
/// <param name="Photos">
/// The photos currently in the library.
/// </param>
public sealed record LibrarySnapshot(
    IReadOnlyList<Album> Albums,
    IReadOnlyList<Photo> Photos,
    int SkippedEntries = 0)
{
    /// <summary>
    /// Gets the per-path failures behind a nonzero <see cref="SkippedEntries"/> count.
    /// </summary>
    public IReadOnlyList<LibraryScanIssue> SkippedDetails { get; init; } = Array.Empty<LibraryScanIssue>();

    /// <summary>
    /// Gets a one-time diagnostics failure, for example a library database that could not be
    /// opened. Null when diagnostics ran cleanly.
    /// </summary>
    public string? DiagnosticsWarning { get; init; }

    /// <summary>
    /// Gets whether the whole library was actually checked on disk. False when its contents
    /// may be stale or incomplete.
    /// </summary>
    public bool IsComplete { get; init; } = true;

    /// <summary>
    /// Gets the album directories that were not checked for this snapshot, if any.
    /// </summary>
    public IReadOnlyList<string>? UncheckedPaths { get; init; }

    /// <summary>
    /// Gets the number of photos in the snapshot.
    /// </summary>
    public int PhotoCount => Photos.Count;

    /// <summary>
    /// Gets the bytes of the distinct photo files; paths are compared ignoring case.
    /// </summary>
    public long UniqueByteCount => Photos.DistinctBy(photo => photo.FilePath, StringComparer.OrdinalIgnoreCase).Sum(photo => photo.FileSize ?? 0);
}
