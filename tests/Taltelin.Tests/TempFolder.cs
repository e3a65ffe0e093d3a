using Taltelin.Storage;

namespace Taltelin.Tests;

/// <summary>A real temporary folder, removed after the test.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("taltelin-").FullName;

    /// <summary>Full, so the separators match the paths the scanner reports on Windows too.</summary>
    public string Combine(string relative) => Path.GetFullPath(Path.Combine(Root, relative));

    /// <summary>Writes a file (JPEG content does not matter: the scanner does not decode it).</summary>
    public string File(string relative, string content = "jpeg")
    {
        var path = Combine(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    /// <summary>The scanner with its error log kept out of the user profile.</summary>
    public static LibraryScanner Scanner(Func<DirectoryInfo, IEnumerable<FileSystemInfo>>? enumerate = null,
        Func<LibraryScanError, string?>? reportError = null) =>
        new(null, enumerate ?? (folder => folder.EnumerateFileSystemInfos()), entry => entry.Attributes,
            reportError ?? (_ => null));

    public void Dispose() => Directory.Delete(Root, true);
}
