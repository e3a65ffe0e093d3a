namespace Taltelin.Core.Models;

/// <summary>
/// One path a library scan could not read, and why. The scan itself is fault-tolerant (an
/// unreadable album or file is skipped rather than failing the whole scan), but silently
/// dropping a photo is exactly how someone "loses" part of their library — so the skips carry
/// the failures along for the UI to show.
/// </summary>
/// <param name="Path">The album directory or photo file that was skipped.</param>
/// <param name="Reason">Why it was skipped, in short display-ready wording.</param>
public sealed record LibraryScanIssue(string Path, string Reason);
