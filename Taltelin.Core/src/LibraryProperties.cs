namespace Taltelin.Core.Models;

/// <summary>
/// Configuration that changes how Taltelin interprets a library. The library itself stays in the
/// same album structure; these properties only alter the UI and how photos are named on import.
/// </summary>
public sealed record LibraryProperties
{
    /// <summary>
    /// Suggest device-named subfolders during import, and offer to merge a new secondary device
    /// into an album's existing subfolder.
    /// </summary>
    public bool SuggestDeviceSubfolders { get; init; }

    /// <summary>
    /// The secondary devices already used in this library, captured from existing subfolder
    /// names. Empty when none are known.
    /// </summary>
    public IReadOnlyList<string> Devices { get; init; } = [];
}
