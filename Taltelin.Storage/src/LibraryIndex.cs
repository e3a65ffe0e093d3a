/*
 * Keeps a SQLite index of a photo library: albums, photos with capture date, GPS and pixel size,
 * favorite and edit rows, scan issues and library metadata. Every write method runs on the thread
 * pool, waits on the shared writeGate, opens its own unpooled connection and, except the dimension
 * update, does its work in one transaction that commits only at the end. SaveAsync hands a
 * complete snapshot to Write, which upserts only rows that differ, records each written key in
 * temp tables and then deletes every row not seen. The partial update methods match photo rows on
 * Path together with FileSize and LastWriteUtc, so values read from an older version of a file are
 * not stored on a changed row.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using Taltelin.Core.Models;
using System.Collections.Generic;
using System.IO;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Taltelin.Storage;

public sealed partial class LibraryIndex
{
    private const int SchemaVersion = 5;
    /// <summary>
    /// Static, so writes from every LibraryIndex instance in the process run one at a time; it is
    /// an in-process semaphore and does not coordinate with other processes.
    /// </summary>
    private static readonly SemaphoreSlim writeGate = new(1, 1);

    /// <summary>
    /// readOnly wins; otherwise create picks ReadWriteCreate, which makes a missing file, or
    /// ReadWrite, which fails on one. Pooling is off so disposing the connection closes the file,
    /// which the rebuild's File.Move relies on, and ForeignKeys turns on the REFERENCES and ON
    /// DELETE CASCADE rules of the schema.
    /// </summary>
    private static SqliteConnection Connect(string path, bool readOnly, bool create = true)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Pooling = false, ForeignKeys = true, DefaultTimeout = 5
        }.ToString());
        // A connection that fails to open is disposed before the original exception is rethrown.
        try { connection.Open(); return connection; }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// Runs one or more statements without reading results; when the connection has an open
    /// transaction the caller must pass it, because Microsoft.Data.Sqlite rejects a command that is
    /// not enlisted in the active transaction.
    /// </summary>
    private static void Execute(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs Load on a thread-pool thread; a token already cancelled keeps it from starting, and it
    /// does not take writeGate.
    /// </summary>
    public Task<LibrarySnapshot?> LoadAsync(string databasePath, string libraryPath, CancellationToken token) =>
        Task.Run(() => Load(databasePath, libraryPath, token), token);

    public Task UpdateExifAsync(string databasePath, IReadOnlyList<Photo> metadata, CancellationToken token = default) =>
        Task.Run(async () =>
        {
            // The wait sits before the try, so a wait cancelled by the token never reaches the
            // finally and never releases a slot it did not take.
            await writeGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // A missing file or folder makes the update a silent no-op instead of creating an
                // empty index; any other file error propagates, and the return still passes
                // through the finally that releases the gate.
                try { File.GetAttributes(databasePath); }
                catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return; }
                using var connection = Connect(databasePath, false);
                using var transaction = connection.BeginTransaction();
                // A version mismatch throws LibraryIndexException, which the SqliteException
                // handler below does not rewrap.
                VerifySchemaVersion(connection, transaction);
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // A row is touched only when its file identity matches and something would change.
                // CaptureDateRead becomes 1, coordinates change only when $gpsRead is set, GpsRead
                // can only rise through MAX, and a NULL size keeps the stored one. Example: stored
                // GpsRead 1 with coordinates and a photo with GpsRead false gives MAX(1,0)=1 and
                // keeps the coordinates.
                command.CommandText = "UPDATE Photos SET CapturedAt=$captured,CaptureDateRead=1,\r\n    Latitude=CASE WHEN $gpsRead THEN $latitude ELSE Latitude END,\r\n    Longitude=CASE WHEN $gpsRead THEN $longitude ELSE Longitude END,\r\n    GpsRead=MAX(GpsRead,$gpsRead), PixelWidth=COALESCE($width,PixelWidth), PixelHeight=COALESCE($height,PixelHeight)\r\nWHERE Path=$path AND FileSize IS $size AND LastWriteUtc IS $write\r\n    AND (CapturedAt IS NOT $captured OR CaptureDateRead<>1 OR ($gpsRead AND (GpsRead<>1 OR Latitude IS NOT $latitude OR Longitude IS NOT $longitude)) OR ($width IS NOT NULL AND (PixelWidth IS NOT $width OR PixelHeight IS NOT $height)))";
                // Parameter order here fixes the indices 0 to 8 used in the loop, so both lists
                // must change together; the command is prepared once and rebound for each photo.
                foreach (var name in new[] { "$captured", "$path", "$size", "$write", "$latitude", "$longitude", "$gpsRead", "$width", "$height" }) command.Parameters.Add(new SqliteParameter(name, null));
                command.Prepare();
                foreach (var photo in metadata)
                {
                    token.ThrowIfCancellationRequested();
                    // A photo whose capture date was not read is skipped as a whole, GPS and size
                    // included.
                    if (!photo.CaptureDateRead) continue;
                    // DateTime values are stored as their ToBinary long, which keeps the Kind;
                    // NULL stands for no value.
                    command.Parameters[0].Value = photo.CapturedAt?.ToBinary() ?? (object)DBNull.Value;
                    command.Parameters[1].Value = photo.FilePath;
                    command.Parameters[2].Value = photo.FileSize ?? (object?)DBNull.Value;
                    command.Parameters[3].Value = photo.LastWriteTimeUtc?.ToBinary() ?? (object)DBNull.Value;
                    // Without a location the coordinates are NULL, but the SQL only uses them when
                    // GpsRead is true.
                    command.Parameters[4].Value = photo.HasLocation ? photo.Latitude!.Value : DBNull.Value;
                    command.Parameters[5].Value = photo.HasLocation ? photo.Longitude!.Value : DBNull.Value;
                    command.Parameters[6].Value = photo.GpsRead;
                    // A null or non-positive size becomes NULL, so COALESCE keeps the stored size
                    // and CHECK(PixelWidth>0) cannot fail.
                    command.Parameters[7].Value = photo.PixelWidth is > 0 ? photo.PixelWidth.Value : DBNull.Value;
                    command.Parameters[8].Value = photo.PixelHeight is > 0 ? photo.PixelHeight.Value : DBNull.Value;
                    command.ExecuteNonQuery();
                }
                // A late cancellation throws before Commit, and disposing the uncommitted
                // transaction rolls back every update from this batch.
                token.ThrowIfCancellationRequested();
                transaction.Commit();
            }
            catch (SqliteException ex) { throw new LibraryIndexException("De EXIF-gegevens konden niet in de lokale index worden bijgewerkt.", ex); }
            finally { _ = writeGate.Release(); }
        }, token);

    /// <summary>
    /// Takes no cancellation token and writes outside an explicit transaction, as one
    /// single-statement update.
    /// </summary>
    public Task UpdatePhotoDimensionsAsync(string databasePath, Photo photo, int width, int height) =>
        Task.Run(async () =>
        {
            // Non-positive sizes return before the gate is taken, since the table CHECKs would
            // reject them.
            if (width <= 0 || height <= 0) return;
            await writeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // A missing file makes the call a no-op, and create is false so a file removed in
                // between fails to open instead of being recreated.
                if (!File.Exists(databasePath)) return;
                using var connection = Connect(databasePath, false, false);
                using var command = connection.CreateCommand();
                // The schema version is not checked here; a row whose size or write time no longer
                // matches is left alone and zero affected rows is not an error.
                command.CommandText = "UPDATE Photos SET PixelWidth=$width,PixelHeight=$height WHERE Path=$path AND FileSize IS $size AND LastWriteUtc IS $write";
                command.Parameters.AddWithValue("$width", width);
                command.Parameters.AddWithValue("$height", height);
                command.Parameters.AddWithValue("$path", photo.FilePath);
                command.Parameters.AddWithValue("$size", photo.FileSize ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$write", photo.LastWriteTimeUtc?.ToBinary() ?? (object)DBNull.Value);
                _ = command.ExecuteNonQuery();
            }
            catch (SqliteException ex) { throw new LibraryIndexException("De fotoafmetingen konden niet lokaal worden opgeslagen.", ex); }
            finally { _ = writeGate.Release(); }
        });

    /// <summary>
    /// An incomplete snapshot throws when SaveAsync is called, not when the returned task is
    /// awaited.
    /// </summary>
    public Task SaveAsync(string databasePath, string libraryPath, LibrarySnapshot snapshot, CancellationToken token, bool rebuild = false) =>
        !snapshot.IsComplete ? throw new InvalidOperationException("Een onvolledige scan mag de lokale index niet vervangen.") : Task.Run(async () =>
        {
            await writeGate.WaitAsync(token).ConfigureAwait(false);
            // A rebuild writes to a fresh uniquely named sibling file, so Write starts from an
            // empty database at version 0 and only the final move replaces the live index;
            // otherwise the live file is updated in place.
            var writePath = rebuild ? databasePath + ".rebuild-" + Guid.NewGuid().ToString("N") : databasePath;
            try
            {
                token.ThrowIfCancellationRequested();
                // Creates the folder of the index so a first save can make the file.
                _ = Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
                Write(writePath, libraryPath, snapshot, token);
                // Cancellation is checked again before the move, so a cancelled rebuild leaves the
                // old index untouched; the move overwrites it.
                if (rebuild) { token.ThrowIfCancellationRequested(); File.Move(writePath, databasePath, true); }
            }
            finally { if (rebuild && File.Exists(writePath)) File.Delete(writePath); _ = writeGate.Release(); }
        }, token);

    /// <summary>
    /// Keys are photo paths; each change either upserts or deletes that photo's PhotoEdits row
    /// inside one transaction.
    /// </summary>
    public Task UpdatePhotoEditsAsync(string databasePath, IReadOnlyDictionary<string, PhotoMetadata> changes, CancellationToken token = default) =>
        Task.Run(async () =>
        {
            await writeGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                try { File.GetAttributes(databasePath); }
                catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return; }
                using var connection = Connect(databasePath, false, true);
                using var transaction = connection.BeginTransaction();
                VerifySchemaVersion(connection, transaction);
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // Parameters are positional: 0 path, 1 favorite, 2 edits JSON.
                command.Parameters.Add(new SqliteParameter("$path", null));
                command.Parameters.Add(new SqliteParameter("$favorite", null));
                command.Parameters.Add(new SqliteParameter("$edits", null));
                foreach (var change in changes)
                {
                    token.ThrowIfCancellationRequested();
                    // An incomplete index mutation is a programming error, never a
                    // reason to overwrite a valid favorite/edit row with an assumption.
                    if (change.Value.IsFavorite is null || change.Value.Edits is null) throw new ArgumentException("De index vereist de volledige metadata die succesvol in JSON is opgeslagen.", nameof(changes));
                    var edits = PhotoEditsJson.Serialize(change.Value.Edits);
                    // A row is kept only for a favorite or for edits that serialize to non-null
                    // JSON, matching the table CHECK(IsFavorite=1 OR EditsJson IS NOT NULL).
                    // Example: not favorite with null JSON deletes the row. The INSERT selects
                    // from Photos, so a path missing from Photos inserts nothing instead of
                    // failing the foreign key.
                    command.CommandText = change.Value.IsFavorite.GetValueOrDefault() || edits is not null
                        ? "INSERT INTO PhotoEdits(PhotoPath,IsFavorite,EditsJson) SELECT Path,$favorite,$edits FROM Photos WHERE Path=$path\r\nON CONFLICT(PhotoPath) DO UPDATE SET IsFavorite=excluded.IsFavorite,EditsJson=excluded.EditsJson"
                        : "DELETE FROM PhotoEdits WHERE PhotoPath=$path";
                    command.Parameters[0].Value = change.Key;
                    command.Parameters[1].Value = change.Value.IsFavorite.Value;
                    command.Parameters[2].Value = (object?)edits ?? DBNull.Value;
                    command.ExecuteNonQuery();
                }
                // Cancellation before Commit rolls back every change in this batch.
                token.ThrowIfCancellationRequested();
                transaction.Commit();
            }
            catch (SqliteException ex) { throw new LibraryIndexException("De fotometadata staan in JSON, maar de lokale index kon niet worden bijgewerkt. Probeer opnieuw op te slaan.", ex); }
            finally { _ = writeGate.Release(); }
        }, token);

    // Every current index value is verified before replacement, so a
    // concurrently newer index edit is never overwritten.
    internal Task<IReadOnlyDictionary<string, PhotoMetadata>> RepairPhotoEditsAsync(string databasePath, IReadOnlyList<(Photo Current, PhotoMetadata Desired)> changes, CancellationToken token) =>
        Task.Run(async () =>
        {
            // Opens with create false, so a missing index fails as a SqliteException and is
            // rewrapped; unlike the update methods it does not check the schema version.
            await writeGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                using var connection = Connect(databasePath, false, false);
                using var transaction = connection.BeginTransaction();
                using var read = connection.CreateCommand();
                read.Transaction = transaction;
                // The LEFT JOIN reads a photo without a PhotoEdits row as not favorite with no
                // JSON, while a path missing from Photos yields no row at all.
                read.CommandText = "SELECT COALESCE(e.IsFavorite,0),e.EditsJson FROM Photos p\r\nLEFT JOIN PhotoEdits e ON e.PhotoPath=p.Path WHERE p.Path=$path";
                _ = read.Parameters.Add(new SqliteParameter("$path", null));
                read.Prepare();
                using var write = connection.CreateCommand();
                write.Transaction = transaction;
                foreach (var name in new[] { "$path", "$favorite", "$edits" })
                    _ = write.Parameters.Add(new SqliteParameter(name, null));
                // Keys ignore case like the NOCASE path columns, so paths differing only in case
                // share one entry and the last one wins.
                var replaced = new Dictionary<string, PhotoMetadata>(StringComparer.OrdinalIgnoreCase);
                foreach (var (current, desired) in changes)
                {
                    token.ThrowIfCancellationRequested();
                    read.Parameters[0].Value = current.FilePath;
                    PhotoMetadata actual;
                    using (var reader = read.ExecuteReader())
                    {
                        // Photos no longer in the index are skipped and left out of the result;
                        // the reader is disposed before the next path is queried.
                        if (!reader.Read()) continue;
                        actual = new PhotoMetadata(reader.GetBoolean(0), PhotoEditsJson.Deserialize(reader.IsDBNull(1) ? null : reader.GetString(1)));
                    }

                    // The desired value is written only if the index still holds what the caller
                    // last saw. Otherwise the index value wins and is reported back instead.
                    if (actual != new PhotoMetadata(current.IsFavorite, current.Edits))
                    {
                        // The result maps each handled path to what the index holds after this
                        // call: the kept index value here, the desired value below.
                        replaced[current.FilePath] = actual;
                        continue;
                    }
                    var json = PhotoEditsJson.Serialize(desired.Edits);
                    // The same keep-or-delete rule as UpdatePhotoEditsAsync; plain VALUES is
                    // enough because the read above found the Photos row in this transaction.
                    write.CommandText = desired.IsFavorite.GetValueOrDefault() || json is not null
                        ? "INSERT INTO PhotoEdits(PhotoPath,IsFavorite,EditsJson) VALUES($path,$favorite,$edits)\r\nON CONFLICT(PhotoPath) DO UPDATE SET IsFavorite=excluded.IsFavorite,EditsJson=excluded.EditsJson"
                        : "DELETE FROM PhotoEdits WHERE PhotoPath=$path";
                    write.Parameters[0].Value = current.FilePath;
                    // desired.IsFavorite must be set, since Value on a null throws.
                    write.Parameters[1].Value = desired.IsFavorite!.Value;
                    write.Parameters[2].Value = (object?)json ?? DBNull.Value;
                    write.ExecuteNonQuery();
                    replaced[current.FilePath] = desired;
                }

                token.ThrowIfCancellationRequested();
                // The result is returned only after Commit, so it never reports values from a
                // rolled-back batch.
                transaction.Commit();
                return (IReadOnlyDictionary<string, PhotoMetadata>)replaced;
            }
            catch (SqliteException ex) { throw new LibraryIndexException("De JSON-metadata konden niet in de lokale index worden hersteld.", ex); }
            finally { _ = writeGate.Release(); }
        }, token);

    private static void VerifySchemaVersion(SqliteConnection connection, SqliteTransaction transaction, bool allowEmptyDatabase = false)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA user_version";
        var version = Convert.ToInt64(command.ExecuteScalar());
        if (version != SchemaVersion && (!allowEmptyDatabase || version != 0)) throw new LibraryIndexException("De versie van de lokale bibliotheekindex wordt niet ondersteund.", new NotSupportedException());
    }

    private static void Write(string path, string libraryPath, LibrarySnapshot snapshot, CancellationToken token)
    {
        using var connection = Connect(path, false);
        // Set before BeginTransaction because SQLite cannot switch into WAL inside a transaction.
        Execute(connection, "PRAGMA journal_mode=WAL;");
        using var transaction = connection.BeginTransaction();
        // Version 0 is allowed so a new or rebuild file can be filled, while an existing index of
        // another version is rejected before any DDL runs.
        VerifySchemaVersion(connection, transaction, true);
        // Creates any missing tables; all path keys are NOCASE so paths differing only in case are
        // one row. The Seen tables are TEMP and have no IF NOT EXISTS, which works because each
        // write opens a new unpooled connection whose temp tables vanish on close.
        Execute(connection, "CREATE TABLE IF NOT EXISTS Metadata(Key TEXT PRIMARY KEY,Value TEXT NOT NULL);\r\nCREATE TABLE IF NOT EXISTS Albums(Path TEXT COLLATE NOCASE PRIMARY KEY,Name TEXT NOT NULL,AlbumDate INTEGER NOT NULL,PeriodStart INTEGER);\r\nCREATE TABLE IF NOT EXISTS Photos(Path TEXT COLLATE NOCASE PRIMARY KEY,Name TEXT NOT NULL,AlbumPath TEXT COLLATE NOCASE NOT NULL REFERENCES Albums(Path),\r\n    TakenAt INTEGER NOT NULL,ThumbnailUri TEXT NOT NULL,SourceUri TEXT NOT NULL,FileSize INTEGER,LastWriteUtc INTEGER,\r\n    CapturedAt INTEGER,CaptureDateRead INTEGER NOT NULL DEFAULT 0 CHECK(CaptureDateRead IN (0,1)),\r\n    Latitude REAL CHECK(Latitude BETWEEN -90 AND 90),Longitude REAL CHECK(Longitude BETWEEN -180 AND 180),\r\n    GpsRead INTEGER NOT NULL DEFAULT 0 CHECK(GpsRead IN (0,1)),PixelWidth INTEGER CHECK(PixelWidth>0),PixelHeight INTEGER CHECK(PixelHeight>0));\r\nCREATE TABLE IF NOT EXISTS PhotoEdits(\r\n    PhotoPath TEXT COLLATE NOCASE NOT NULL PRIMARY KEY REFERENCES Photos(Path) ON DELETE CASCADE,\r\n    IsFavorite INTEGER NOT NULL DEFAULT 0 CHECK(IsFavorite IN (0,1)),\r\n    EditsJson TEXT CHECK(EditsJson IS NULL OR length(trim(EditsJson))>0),\r\n    CHECK(IsFavorite=1 OR EditsJson IS NOT NULL));\r\nCREATE INDEX IF NOT EXISTS IX_Photos_AlbumPath ON Photos(AlbumPath);\r\nCREATE INDEX IF NOT EXISTS IX_Photos_LastWriteUtc ON Photos(LastWriteUtc);\r\nCREATE TABLE IF NOT EXISTS ScanIssues(Id INTEGER PRIMARY KEY,Path TEXT NOT NULL,Reason TEXT NOT NULL);\r\nCREATE TEMP TABLE SeenAlbums(Path TEXT COLLATE NOCASE PRIMARY KEY);\r\nCREATE TEMP TABLE SeenPhotos(Path TEXT COLLATE NOCASE PRIMARY KEY);\r\nCREATE TEMP TABLE SeenEdits(Path TEXT COLLATE NOCASE PRIMARY KEY);", transaction);
        using (var upsertAlbum = connection.CreateCommand())
        {
            upsertAlbum.Transaction = transaction;
            // Rewrites an album only when a value differs, then marks its path as seen; a path
            // repeated ignoring case fails the SeenAlbums key and aborts the whole write.
            upsertAlbum.CommandText = "INSERT INTO Albums VALUES($path,$name,$date,$period) ON CONFLICT(Path) DO UPDATE SET\r\n  Name=excluded.Name,AlbumDate=excluded.AlbumDate,PeriodStart=excluded.PeriodStart\r\n  WHERE Name IS NOT excluded.Name OR AlbumDate IS NOT excluded.AlbumDate OR PeriodStart IS NOT excluded.PeriodStart;\r\nINSERT INTO SeenAlbums VALUES($path);";
            foreach (var name in new[] { "$path", "$name", "$date", "$period" }) upsertAlbum.Parameters.Add(new SqliteParameter(name, null));
            upsertAlbum.Prepare();
            foreach (var album in snapshot.Albums)
            {
                token.ThrowIfCancellationRequested();
                upsertAlbum.Parameters[0].Value = album.DirectoryPath;
                upsertAlbum.Parameters[1].Value = album.Name;
                upsertAlbum.Parameters[2].Value = album.Date.ToBinary();
                upsertAlbum.Parameters[3].Value = album.LibraryPeriodStart ?? (object)DBNull.Value;
                upsertAlbum.ExecuteNonQuery();
            }
        }
        // Albums are written first so each photo's AlbumPath reference exists when the photo row
        // is inserted.
        using (var upsertPhoto = connection.CreateCommand())
        {
            upsertPhoto.Transaction = transaction;
            // When FileSize or LastWriteUtc differ, the file is treated as new and every
            // EXIF-derived column takes the scan's value. Otherwise read flags only rise and
            // stored date, coordinates and sizes are kept unless this scan read them. Example:
            // stored GpsRead 1 and a rescan with GpsRead 0 and the same size and time keeps the
            // coordinates, while a new write time sets GpsRead 0 and stores the scan's NULL
            // coordinates.
            upsertPhoto.CommandText = "INSERT INTO Photos(Path,Name,AlbumPath,TakenAt,ThumbnailUri,SourceUri,FileSize,LastWriteUtc,CapturedAt,CaptureDateRead,Latitude,Longitude,GpsRead,PixelWidth,PixelHeight)\r\nVALUES($path,$name,$album,$taken,$thumb,$source,$size,$write,$captured,$dateRead,$latitude,$longitude,$gpsRead,$width,$height) ON CONFLICT(Path) DO UPDATE SET\r\n  Name=excluded.Name,AlbumPath=excluded.AlbumPath,TakenAt=excluded.TakenAt,ThumbnailUri=excluded.ThumbnailUri,\r\n  SourceUri=excluded.SourceUri,FileSize=excluded.FileSize,LastWriteUtc=excluded.LastWriteUtc,\r\n  CapturedAt=CASE WHEN excluded.CaptureDateRead OR FileSize IS NOT excluded.FileSize OR LastWriteUtc IS NOT excluded.LastWriteUtc THEN excluded.CapturedAt ELSE CapturedAt END,\r\n  CaptureDateRead=CASE WHEN FileSize IS NOT excluded.FileSize OR LastWriteUtc IS NOT excluded.LastWriteUtc THEN excluded.CaptureDateRead ELSE MAX(CaptureDateRead,excluded.CaptureDateRead) END,\r\n  Latitude=CASE WHEN excluded.GpsRead OR FileSize IS NOT excluded.FileSize OR LastWriteUtc IS NOT excluded.LastWriteUtc THEN excluded.Latitude ELSE Latitude END,\r\n  Longitude=CASE WHEN excluded.GpsRead OR FileSize IS NOT excluded.FileSize OR LastWriteUtc IS NOT excluded.LastWriteUtc THEN excluded.Longitude ELSE Longitude END,\r\n  GpsRead=CASE WHEN FileSize IS NOT excluded.FileSize OR LastWriteUtc IS NOT excluded.LastWriteUtc THEN excluded.GpsRead ELSE MAX(GpsRead,excluded.GpsRead) END,\r\n  PixelWidth=CASE WHEN FileSize IS NOT excluded.FileSize OR LastWriteUtc IS NOT excluded.LastWriteUtc THEN excluded.PixelWidth ELSE COALESCE(excluded.PixelWidth,PixelWidth) END,\r\n  PixelHeight=CASE WHEN FileSize IS NOT excluded.FileSize OR LastWriteUtc IS NOT excluded.LastWriteUtc THEN excluded.PixelHeight ELSE COALESCE(excluded.PixelHeight,PixelHeight) END\r\n  WHERE Name IS NOT excluded.Name OR AlbumPath IS NOT excluded.AlbumPath OR TakenAt IS NOT excluded.TakenAt\r\n  OR ThumbnailUri IS NOT excluded.ThumbnailUri OR SourceUri IS NOT excluded.SourceUri\r\n  OR FileSize IS NOT excluded.FileSize OR LastWriteUtc IS NOT excluded.LastWriteUtc\r\n  OR (excluded.CaptureDateRead AND (CapturedAt IS NOT excluded.CapturedAt OR CaptureDateRead<>1))\r\n  OR (excluded.GpsRead AND (Latitude IS NOT excluded.Latitude OR Longitude IS NOT excluded.Longitude OR GpsRead<>1))\r\n  OR (excluded.PixelWidth IS NOT NULL AND (PixelWidth IS NOT excluded.PixelWidth OR PixelHeight IS NOT excluded.PixelHeight));\r\nINSERT INTO SeenPhotos VALUES($path);";
            // These names define the indices 0 to 14 bound in the loop below.
            foreach (var name in new[] { "$path", "$name", "$album", "$taken", "$thumb", "$source", "$size", "$write", "$captured", "$dateRead", "$latitude", "$longitude", "$gpsRead", "$width", "$height" }) upsertPhoto.Parameters.Add(new SqliteParameter(name, null));
            upsertPhoto.Prepare();
            foreach (var photo in snapshot.Photos)
            {
                token.ThrowIfCancellationRequested();
                upsertPhoto.Parameters[0].Value = photo.FilePath;
                upsertPhoto.Parameters[1].Value = photo.FileName;
                upsertPhoto.Parameters[2].Value = photo.Album.DirectoryPath;
                upsertPhoto.Parameters[3].Value = photo.TakenAt.ToBinary();
                upsertPhoto.Parameters[4].Value = photo.ThumbnailUri;
                upsertPhoto.Parameters[5].Value = photo.SourceUri;
                upsertPhoto.Parameters[6].Value = photo.FileSize ?? (object)DBNull.Value;
                upsertPhoto.Parameters[7].Value = photo.LastWriteTimeUtc?.ToBinary() ?? (object)DBNull.Value;
                upsertPhoto.Parameters[8].Value = photo.CapturedAt?.ToBinary() ?? (object)DBNull.Value;
                upsertPhoto.Parameters[9].Value = photo.CaptureDateRead;
                upsertPhoto.Parameters[10].Value = photo.HasLocation ? photo.Latitude!.Value : DBNull.Value;
                upsertPhoto.Parameters[11].Value = photo.HasLocation ? photo.Longitude!.Value : DBNull.Value;
                upsertPhoto.Parameters[12].Value = photo.GpsRead;
                // Non-positive sizes are sent as NULL so the CHECK(PixelWidth>0) holds.
                upsertPhoto.Parameters[13].Value = photo.PixelWidth is > 0 ? photo.PixelWidth.Value : DBNull.Value;
                upsertPhoto.Parameters[14].Value = photo.PixelHeight is > 0 ? photo.PixelHeight.Value : DBNull.Value;
                upsertPhoto.ExecuteNonQuery();
            }
        }
        // Edits follow the photos because PhotoEdits.PhotoPath references Photos.Path.
        using (var upsertEdits = connection.CreateCommand())
        {
            upsertEdits.Transaction = transaction;
            // Rewrites the row only when favorite or JSON differ and marks the path as seen.
            upsertEdits.CommandText = "INSERT INTO PhotoEdits(PhotoPath,IsFavorite,EditsJson) VALUES($path,$favorite,$edits)\r\nON CONFLICT(PhotoPath) DO UPDATE SET IsFavorite=excluded.IsFavorite,EditsJson=excluded.EditsJson\r\nWHERE IsFavorite IS NOT excluded.IsFavorite OR EditsJson IS NOT excluded.EditsJson;\r\nINSERT INTO SeenEdits VALUES($path);";
            foreach (var name in new[] { "$path", "$favorite", "$edits" }) upsertEdits.Parameters.Add(new SqliteParameter(name, null));
            upsertEdits.Prepare();
            foreach (var photo in snapshot.Photos)
            {
                token.ThrowIfCancellationRequested();
                var json = PhotoEditsJson.Serialize(photo.Edits);
                // A photo that is neither favorite nor edited is not marked as seen, so the prune
                // below deletes any old edit row it had.
                if (!photo.IsFavorite && json is null) continue;
                upsertEdits.Parameters[0].Value = photo.FilePath;
                upsertEdits.Parameters[1].Value = photo.IsFavorite;
                upsertEdits.Parameters[2].Value = (object?)json ?? DBNull.Value;
                upsertEdits.ExecuteNonQuery();
            }
        }
        // Deletes everything not seen in this snapshot, edits first, then photos, then albums, so
        // the referencing rows go before the rows they point to; scan issues are replaced as a
        // whole.
        Execute(connection, "DELETE FROM PhotoEdits WHERE PhotoPath NOT IN (SELECT Path FROM SeenEdits); DELETE FROM Photos WHERE Path NOT IN (SELECT Path FROM SeenPhotos); DELETE FROM Albums WHERE Path NOT IN (SELECT Path FROM SeenAlbums); DELETE FROM ScanIssues;", transaction);
        using (var issue = connection.CreateCommand())
        {
            issue.Transaction = transaction;
            issue.CommandText = "INSERT INTO ScanIssues(Path,Reason) VALUES($path,$reason)";
            _ = issue.Parameters.Add(new SqliteParameter("$path", null));
            _ = issue.Parameters.Add(new SqliteParameter("$reason", null));
            issue.Prepare();
            // Each skipped item becomes one ScanIssues row with an automatic Id.
            foreach (var item in snapshot.SkippedDetails)
            {
                token.ThrowIfCancellationRequested();
                issue.Parameters[0].Value = item.Path;
                issue.Parameters[1].Value = item.Reason;
                _ = issue.ExecuteNonQuery();
            }
        }
        using (var metadata = connection.CreateCommand())
        {
            metadata.Transaction = transaction;
            metadata.CommandText = $"INSERT INTO Metadata VALUES('LibraryId',$id) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value; INSERT INTO Metadata VALUES('LastScanUtc',$date) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value; PRAGMA user_version={SchemaVersion};";
            metadata.Parameters.AddWithValue("$id", LocalLibraryStore.Identify(libraryPath));
            metadata.Parameters.AddWithValue("$date", DateTime.UtcNow.ToString("O"));
            metadata.ExecuteNonQuery();
        }
        // A cancelled write rolls back, leaving the index as it was; in a rebuild the temporary
        // file is then deleted by SaveAsync.
        token.ThrowIfCancellationRequested();
        transaction.Commit();
    }
}
