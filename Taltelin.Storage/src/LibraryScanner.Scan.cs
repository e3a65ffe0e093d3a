using Taltelin.Core;
using Taltelin.Core.Models;

namespace Taltelin.Storage;

public sealed partial class LibraryScanner
{
    /// <summary>
    /// Each folder directly under the root is an album holding the JPEG files in it and in its
    /// subfolders. Unreadable folders, photos and metadata files are reported and skipped; only an
    /// unreadable root throws.
    /// </summary>
    private LibrarySnapshot Scan(string root, IProgress<LibraryScanProgress>? progress, CancellationToken token, LibrarySnapshot? previous)
    {
        var known = new Dictionary<string, Photo>(StringComparer.OrdinalIgnoreCase);
        foreach (var photo in previous?.Photos ?? []) known.TryAdd(photo.FilePath, photo);
        var albums = new List<Album>();
        var photos = new List<Photo>();
        var issues = new List<LibraryScanIssue>();
        var uncheckedPaths = new List<string>();
        var skipped = 0;
        string? warning = null;

        void Skip(string path, string operation, Exception error, string reason)
        {
            // Every error is reported; only the first message from the error log reaches the snapshot.
            var message = reportError(new LibraryScanError(path, operation, error, reason));
            warning ??= message;
            issues.Add(new LibraryScanIssue(path, reason));
        }

        // Returns null for a link, which is not followed, and for a folder that cannot be read; the
        // latter is reported and left unchecked, so the catalog keeps its previous photos.
        List<FileSystemInfo>? ReadFolder(DirectoryInfo folder)
        {
            try { return (readAttributes(folder) & FileAttributes.ReparsePoint) != 0 ? null : [.. enumerate(folder)]; }
            catch (Exception error) when (IsFileAccessError(error))
            {
                token.ThrowIfCancellationRequested();
                Skip(folder.FullName, "Map lezen", error, "De map kon niet worden gelezen.");
                uncheckedPaths.Add(folder.FullName);
                return null;
            }
        }

        void ScanFolder(DirectoryInfo folder, List<FileSystemInfo> entries, Album album)
        {
            var files = new List<(FileInfo File, long Size, DateTime Write)>();
            foreach (var entry in entries)
            {
                token.ThrowIfCancellationRequested();
                if (entry is DirectoryInfo subfolder)
                {
                    if (!exclusions.ExcludesFolder(subfolder.Name) && ReadFolder(subfolder) is { } subentries)
                        ScanFolder(subfolder, subentries, album);
                }
                else if (entry is FileInfo file && !exclusions.ExcludesFile(file.Name) &&
                         (file.Extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                          file.Extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)))
                {
                    try { files.Add((file, file.Length, file.LastWriteTimeUtc)); }
                    catch (Exception error) when (IsFileAccessError(error))
                    {
                        token.ThrowIfCancellationRequested();
                        Skip(file.FullName, "Foto lezen", error, "De foto kon niet worden gelezen.");
                        skipped++;
                    }
                }
            }
            if (files.Count == 0) return;

            // Without a file, or with one that cannot be read, the photos keep the favourites and
            // edits they had, as the catalog's metadata check expects.
            IReadOnlyDictionary<string, PhotoMetadata>? saved;
            try { saved = metadata.ReadExistingMetadata(folder.FullName, token); }
            catch (Exception error) when (IsFileAccessError(error) || error is InvalidDataException)
            {
                token.ThrowIfCancellationRequested();
                Skip(Path.Combine(folder.FullName, PhotoMetadataStore.FileName), "Metadata lezen", error,
                    "Het metadata-bestand kon niet worden gelezen.");
                saved = null;
            }

            foreach (var (file, size, write) in files)
            {
                token.ThrowIfCancellationRequested();
                known.TryGetValue(file.FullName, out var old);
                var stored = saved is not null ? saved.GetValueOrDefault(file.Name)
                    : old is not null ? new PhotoMetadata(old.IsFavorite, old.Edits) : null;
                var photo = new Photo(file.FullName, file.Name, album, write.ToLocalTime(), file.FullName)
                {
                    FileSize = size,
                    LastWriteTimeUtc = write,
                    IsFavorite = stored?.IsFavorite ?? false,
                    Edits = stored?.Edits ?? PhotoEditSettings.Original
                };
                if (old is not null && old.FileSize == size && old.LastWriteTimeUtc == write)
                {
                    // An unchanged file keeps what was read before instead of being read again.
                    photo = photo with
                    {
                        CapturedAt = old.CapturedAt, CaptureDateRead = old.CaptureDateRead, GpsRead = old.GpsRead,
                        Latitude = old.Latitude, Longitude = old.Longitude,
                        PixelWidth = old.PixelWidth, PixelHeight = old.PixelHeight
                    };
                }
                else if (readExif is not null)
                {
                    PhotoExif? exif;
                    try { exif = readExif(file.FullName, token); }
                    catch (Exception error) when (IsFileAccessError(error))
                    {
                        token.ThrowIfCancellationRequested();
                        Skip(file.FullName, "Foto lezen", error, "De foto kon niet worden gelezen.");
                        skipped++;
                        continue;
                    }
                    if (exif is not null)
                        photo = photo with
                        {
                            CapturedAt = exif.CapturedAt, CaptureDateRead = true, GpsRead = true,
                            Latitude = exif.HasLocation ? exif.Latitude : null,
                            Longitude = exif.HasLocation ? exif.Longitude : null,
                            PixelWidth = exif.PixelWidth, PixelHeight = exif.PixelHeight
                        };
                }
                photos.Add(photo.CapturedAt is { } captured ? photo with { TakenAt = captured } : photo);
            }
        }

        // Files directly in the root belong to no album. Enumerating the root is not guarded, so
        // an unreadable root throws.
        foreach (var entry in enumerate(new DirectoryInfo(root)))
        {
            token.ThrowIfCancellationRequested();
            if (entry is not DirectoryInfo folder || exclusions.ExcludesFolder(folder.Name) ||
                ReadFolder(folder) is not { } entries) continue;
            // A leading date in the name wins over the folder's last write time.
            var album = new Album(folder.Name, folder.FullName, AlbumDate.Parse(folder.Name) ?? folder.LastWriteTime);
            albums.Add(album);
            ScanFolder(folder, entries, album);
            progress?.Report(new LibraryScanProgress(albums.Count, photos.Count, skipped));
        }

        return new LibrarySnapshot(albums, photos, skipped)
        {
            SkippedDetails = issues,
            DiagnosticsWarning = warning,
            UncheckedPaths = uncheckedPaths
        };
    }
}
