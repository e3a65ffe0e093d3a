/*
 * Rebuilds a LibrarySnapshot from the SQLite index. Inside one transaction it checks the schema
 * version and that the stored LibraryId matches the library, then reads the albums into a
 * dictionary keyed by path. Next it reads the photos joined with their edits, resolving each
 * photo's album through that dictionary, so the albums must be loaded first. Last it reads the
 * scan issues. SQLite failures become LibraryIndexException, and malformed values become
 * InvalidDataException, so the caller can rebuild the index either way.
 */
using Microsoft.Data.Sqlite;
using Taltelin.Core.Models;

namespace Taltelin.Storage;

public sealed partial class LibraryIndex
{
    /// <summary>
    /// Reads back what Write stores, with the index's scan issues as SkippedDetails. Null when
    /// there is no index yet; an unreadable index, an unsupported version or an index of another
    /// library throws, so the caller rebuilds it.
    /// </summary>
    private static LibrarySnapshot? Load(string databasePath, string libraryPath, CancellationToken token)
    {
        // Checked first, because even a read-only open must never create the file.
        if (!File.Exists(databasePath)) return null;
        try
        {
            using var connection = Connect(databasePath, true);
            // A single transaction spans every query, so the metadata, albums, photos and issues
            // all come from the same committed state of the database.
            using var transaction = connection.BeginTransaction();
            // Runs before any data query.
            VerifySchemaVersion(connection, transaction);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT Value FROM Metadata WHERE Key=$key";
            command.Parameters.AddWithValue("$key", "LibraryId");
            // With the `as string` cast, a missing LibraryId row or a non-text value becomes null
            // before the comparison, and any mismatch throws.
            if (command.ExecuteScalar() as string != LocalLibraryStore.Identify(libraryPath))
                throw new InvalidDataException("De lokale index hoort bij een andere bibliotheek.");

            // Paths are compared case-insensitively, so two rows differing only in case count as a
            // duplicate; Add then throws ArgumentException, which is reported below as invalid
            // data.
            var albums = new Dictionary<string, Album>(StringComparer.OrdinalIgnoreCase);
            command.CommandText = "SELECT Path,Name,AlbumDate,PeriodStart FROM Albums";
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    token.ThrowIfCancellationRequested();
                    // Dates are stored as DateTime.ToBinary values; FromBinary throws
                    // ArgumentException on an out-of-range number, which also counts as invalid
                    // data.
                    albums.Add(reader.GetString(0), new Album(reader.GetString(1), reader.GetString(0), DateTime.FromBinary(reader.GetInt64(2)))
                    {
                        // A NULL PeriodStart means the album has no period start.
                        LibraryPeriodStart = reader.IsDBNull(3) ? null : reader.GetInt32(3)
                    });
                }

            var photos = new List<Photo>();
            // The LEFT JOIN keeps photos that have no PhotoEdits row; COALESCE turns their missing
            // favourite flag into 0 (false), and their EditsJson arrives as NULL.
            command.CommandText = "SELECT p.Path,p.Name,p.AlbumPath,p.TakenAt,p.ThumbnailUri,p.SourceUri,p.FileSize,p.LastWriteUtc,p.CapturedAt,p.CaptureDateRead,\r\n    p.Latitude,p.Longitude,p.GpsRead,p.PixelWidth,p.PixelHeight,COALESCE(e.IsFavorite,0),e.EditsJson\r\nFROM Photos p LEFT JOIN PhotoEdits e ON e.PhotoPath=p.Path";
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    token.ThrowIfCancellationRequested();
                    // These local helpers map a NULL column to null, and otherwise decode the
                    // column the same way as the non-null reads.
                    DateTime? Time(int column) => reader.IsDBNull(column) ? null : DateTime.FromBinary(reader.GetInt64(column));
                    double? Real(int column) => reader.IsDBNull(column) ? null : reader.GetDouble(column);
                    int? Integer(int column) => reader.IsDBNull(column) ? null : reader.GetInt32(column);
                    // A photo whose AlbumPath names no loaded album throws KeyNotFoundException
                    // here, which is caught below as invalid data.
                    photos.Add(new Photo(reader.GetString(0), reader.GetString(1), albums[reader.GetString(2)], DateTime.FromBinary(reader.GetInt64(3)), reader.GetString(4))
                    {
                        SourceUri = reader.GetString(5),
                        FileSize = reader.IsDBNull(6) ? null : reader.GetInt64(6),
                        LastWriteTimeUtc = Time(7),
                        CapturedAt = Time(8),
                        CaptureDateRead = reader.GetBoolean(9),
                        Latitude = Real(10),
                        Longitude = Real(11),
                        GpsRead = reader.GetBoolean(12),
                        PixelWidth = Integer(13),
                        PixelHeight = Integer(14),
                        IsFavorite = reader.GetBoolean(15),
                        Edits = PhotoEditsJson.Deserialize(reader.IsDBNull(16) ? null : reader.GetString(16))
                    });
                }

            var issues = new List<LibraryScanIssue>();
            // ORDER BY Id returns the issues in the order they were written, so SkippedDetails
            // matches the list the scan produced.
            command.CommandText = "SELECT Path,Reason FROM ScanIssues ORDER BY Id";
            using (var reader = command.ExecuteReader())
                while (reader.Read()) issues.Add(new LibraryScanIssue(reader.GetString(0), reader.GetString(1)));

            return new LibrarySnapshot([.. albums.Values], photos) { SkippedDetails = issues };
        }
        catch (SqliteException ex) { throw new LibraryIndexException("De lokale bibliotheekindex kon niet worden gelezen.", ex); }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidCastException or OverflowException or KeyNotFoundException)
        {
            // These exception types come from the date decoding, the typed column reads, the
            // duplicate album check and the album lookup above.
            throw new InvalidDataException("De lokale bibliotheekindex bevat ongeldige gegevens.", ex);
        }
    }
}
