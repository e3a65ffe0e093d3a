namespace Taltelin.Core.Models;

/// <summary>
/// Running totals of an in-flight library scan, reported as each album directory finishes.
/// </summary>
/// <param name="Albums">The number of albums found so far.</param>
/// <param name="Photos">The number of photos found so far.</param>
/// <param name="SkippedEntries">The number of unreadable photo files skipped so far.</param>
public sealed record LibraryScanProgress(int Albums, int Photos, int SkippedEntries);
