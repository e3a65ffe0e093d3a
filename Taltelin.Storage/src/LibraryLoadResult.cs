using Taltelin.Core.Models;

namespace Taltelin.Storage;

/// <summary>
/// What opening a library gives: the snapshot to show, whether it holds no photos, and a message
/// for the user when the catalog had to fall back or repair something.
/// </summary>
public sealed record LibraryLoadResult(LibrarySnapshot Snapshot, bool IsEmpty = false, string? Information = null);
