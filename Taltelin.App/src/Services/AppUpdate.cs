/*
 * Describes one available release; an update counts as newer only when its version is greater once
 * unset parts are read as zero.
 */
namespace Taltelin.App.Services;

public sealed record AppUpdate(
    Version Version,
    DateOnly ReleaseDate,
    Uri DownloadUri,
    string Notes)
{
    public bool IsNewerThan(Version installed) =>
        Normalize(Version) > Normalize(installed);

    /// <summary>
    /// Unset Build and Revision are -1, so without this 1.2.0 would count as newer than 1.2.
    /// </summary>
    private static Version Normalize(Version value) =>
        new(value.Major, value.Minor, Math.Max(0, value.Build), Math.Max(0, value.Revision));
}
