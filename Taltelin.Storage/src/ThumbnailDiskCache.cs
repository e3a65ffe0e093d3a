/*
 * Keeps JPEG thumbnails in a size-capped SQLite file, keyed by a hash of each photo's source path
 * and tagged with a version built from the file's size and write time, so a changed photo misses
 * on read. Every operation goes through RunAsync, which enters the lifetime object, opens a fresh
 * unpooled connection on the thread pool and runs one action against it. Open creates the schema
 * on each connection and trims the file when it is over budget, while triggers keep the single
 * Usage row equal to the sum of entry costs. Writes evict least recently used entries before
 * inserting, and reads refresh the entry's Used time. The Try variants return a fallback instead
 * of throwing on cancellation.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Taltelin.Storage;

public sealed class ThumbnailDiskCache
{
    /// <summary>
    /// Default cap of 1 GiB on the database size; the constructor rejects caps under 64 KiB.
    /// </summary>
    public const long DefaultLimitBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Largest thumbnail accepted or returned, 2 MiB; larger writes are refused and larger stored
    /// blobs read as misses.
    /// </summary>
    public const int MaximumImageBytes = 2 * 1024 * 1024;
    private const int PageSize = 4096;
    private readonly ThumbnailCacheLifetime lifetime;
    private readonly long limitBytes;

    public string DatabasePath { get; }

    public ThumbnailDiskCache(string directory, long limitBytes = DefaultLimitBytes)
    {
        // A 64 KiB cap leaves a write target of 32768 bytes after the 4 × 8192 reserve, enough for
        // one image of up to one page (cost 12288).
        if (limitBytes < 64 * 1024) throw new ArgumentOutOfRangeException(nameof(limitBytes));
        this.limitBytes = limitBytes;
        DatabasePath = Path.Combine(Path.GetFullPath(directory), "cache.sqlite");
        lifetime = ThumbnailCacheLifetime.For(DatabasePath);
    }

    /// <summary>
    /// Only photos with a fully qualified path and both size and write time can be cached, since
    /// the key and Version are built from them.
    /// </summary>
    public static bool CanCache(Core.Models.Photo photo) =>
        Path.IsPathFullyQualified(photo.SourceUri) &&
        photo.FileSize is not null && photo.LastWriteTimeUtc is not null;

    /// <summary>
    /// Upper-casing the path before hashing makes paths that differ only in letter case share one
    /// key; the result is 64 lowercase hex characters.
    /// </summary>
    private static string PhotoKey(Core.Models.Photo photo) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(photo.SourceUri.ToUpperInvariant())));

    /// <summary>
    /// A photo whose size or write time changes gets a new version, so reads miss on the old row
    /// and the next write replaces it.
    /// </summary>
    public static string Version(Core.Models.Photo photo) =>
        $"jpeg480-q85-v1:{photo.FileSize}:{photo.LastWriteTimeUtc?.Ticks}";

    public static string Identity(Core.Models.Photo photo) => PhotoKey(photo) + ":" + Version(photo);

    public Task<byte[]?> ReadAsync(Core.Models.Photo photo, CancellationToken token = default) =>
        ReadCoreAsync(photo, token, throwOnCancellation: true);

    public Task<byte[]?> TryReadAsync(Core.Models.Photo photo, CancellationToken token = default) =>
        ReadCoreAsync(photo, token, throwOnCancellation: false);

    /// <summary>
    /// Reads pass create false, so when the database file does not exist yet the result is null and
    /// no file is created.
    /// </summary>
    private Task<byte[]?> ReadCoreAsync(Core.Models.Photo photo, CancellationToken token, bool throwOnCancellation) =>
        RunAsync<byte[]?>((connection, cancellation) =>
        {
            using var read = Command(connection, "SELECT Image FROM Entries WHERE Photo=$photo AND Version=$version AND length(Image)<=" + MaximumImageBytes);
            read.Parameters.AddWithValue("$photo", PhotoKey(photo));
            read.Parameters.AddWithValue("$version", Version(photo));
            if (read.ExecuteScalar() is not byte[] image || image.Length > MaximumImageBytes) return null;
            // Refreshing Used on every hit moves this entry to the back of the Used,Photo eviction
            // order.
            using var touch = Command(connection, "UPDATE Entries SET Used=$used WHERE Photo=$photo");
            touch.Parameters.AddWithValue("$photo", PhotoKey(photo));
            touch.Parameters.AddWithValue("$used", DateTime.UtcNow.Ticks);
            touch.ExecuteNonQuery();
            return image;
        }, null, token, create: false, throwOnCancellation: throwOnCancellation);

    public Task WriteAsync(Core.Models.Photo photo, byte[] jpeg, CancellationToken token = default) =>
        WriteCoreAsync(photo, jpeg, token, throwOnCancellation: true);

    public Task<bool> TryWriteAsync(Core.Models.Photo photo, byte[] jpeg, CancellationToken token = default) =>
        WriteCoreAsync(photo, jpeg, token, throwOnCancellation: false);

    private Task<bool> WriteCoreAsync(Core.Models.Photo photo, byte[] jpeg, CancellationToken token, bool throwOnCancellation) =>
        RunAsync((connection, cancellation) =>
        {
            // Cost rounds the image up to whole pages and adds two pages of overhead; a 10000-byte
            // JPEG takes 3 pages plus 2, so cost is 5 × 4096 = 20480.
            var cost = ((jpeg.Length + PageSize - 1L) / PageSize + 2L) * PageSize;
            // The target keeps 4 × 8192 bytes below the cap; with the default 1 GiB that is
            // 1073709056 bytes.
            var target = limitBytes - 4L * 8192;
            if (jpeg.Length > MaximumImageBytes || cost > target) return false;
            using var transaction = connection.BeginTransaction();
            // Deleting the old row first lets the trigger subtract its cost before the budget
            // check, so replacing an entry does not count it twice.
            using var replace = Command(connection, "DELETE FROM Entries WHERE Photo=$photo", transaction);
            replace.Parameters.AddWithValue("$photo", PhotoKey(photo));
            replace.ExecuteNonQuery();
            using var usage = Command(connection, "SELECT Bytes FROM Usage", transaction);
            var total = (long)usage.ExecuteScalar()!;
            if (total + cost > target)
            {
                // Eviction goes down to 90% of the target minus the new cost, leaving headroom for
                // later writes; the floor of zero keeps the goal valid when the cost is close to
                // the target.
                var goal = Math.Max(0, target * 9 / 10 - cost);
                // Each run removes the one entry with the oldest Used, ties broken by Photo, and
                // the trigger lowers Usage, which is re-read for the loop condition.
                using var evict = Command(connection, "DELETE FROM Entries WHERE Photo=(SELECT Photo FROM Entries ORDER BY Used,Photo LIMIT 1)", transaction);
                while (total > goal)
                {
                    // Returning false here or at the check before commit leaves the transaction
                    // uncommitted, so disposing it rolls back both the evictions and the delete of
                    // the old row.
                    if (!CanContinue(cancellation, throwOnCancellation)) return false;
                    evict.ExecuteNonQuery();
                    total = (long)usage.ExecuteScalar()!;
                }
            }
            using var command = Command(connection, "INSERT INTO Entries(Photo,Version,Image,Cost,Used) VALUES($photo,$version,$image,$cost,$used)", transaction);
            command.Parameters.AddWithValue("$photo", PhotoKey(photo));
            command.Parameters.AddWithValue("$version", Version(photo));
            command.Parameters.AddWithValue("$image", jpeg);
            command.Parameters.AddWithValue("$cost", cost);
            command.Parameters.AddWithValue("$used", DateTime.UtcNow.Ticks);
            command.ExecuteNonQuery();
            if (!CanContinue(cancellation, throwOnCancellation)) return false;
            transaction.Commit();
            return true;
        }, false, token, throwOnCancellation: throwOnCancellation);

    public Task RemoveAsync(Core.Models.Photo photo, CancellationToken token = default) =>
        RemoveCoreAsync(photo, token, throwOnCancellation: true);

    public Task<bool> TryRemoveAsync(Core.Models.Photo photo, CancellationToken token = default) =>
        RemoveCoreAsync(photo, token, throwOnCancellation: false);

    private Task<bool> RemoveCoreAsync(Core.Models.Photo photo, CancellationToken token, bool throwOnCancellation) =>
        RunAsync((connection, cancellation) =>
        {
            using var remove = Command(connection, "DELETE FROM Entries WHERE Photo=$photo");
            remove.Parameters.AddWithValue("$photo", PhotoKey(photo));
            remove.ExecuteNonQuery();
            return true;
        }, false, token, throwOnCancellation: throwOnCancellation);

    /// <summary>
    /// Deletes the given photos' entries in one transaction with one prepared command, rebinding
    /// its parameter per photo; cancellation at any point returns false and rolls back every
    /// deletion, and nothing is created when the database file is absent.
    /// </summary>
    internal Task<bool> TryRemoveManyAsync(IReadOnlyList<Core.Models.Photo> photos, CancellationToken token) =>
        RunAsync((connection, cancellation) =>
        {
            using var transaction = connection.BeginTransaction();
            using var remove = Command(connection, "DELETE FROM Entries WHERE Photo=$photo", transaction);
            remove.Parameters.Add(new SqliteParameter("$photo", null));
            remove.Prepare();
            foreach (var photo in photos)
            {
                if (cancellation.IsCancellationRequested) return false;
                remove.Parameters[0].Value = PhotoKey(photo);
                remove.ExecuteNonQuery();
            }

            if (cancellation.IsCancellationRequested) return false;
            transaction.Commit();
            return true;
        }, false, token, create: false, throwOnCancellation: false);

    public Task ClearAsync(CancellationToken token = default) =>
        RunAsync((connection, cancellation) =>
        {
            // The delete trigger fires per row, so Usage returns to zero.
            using var clear = Command(connection, "DELETE FROM Entries");
            clear.ExecuteNonQuery();
            return true;
        }, false, token, throwOnCancellation: true);

    /// <summary>
    /// Runs the caller's load under the lifetime's work token, letting cancellation and other
    /// exceptions propagate.
    /// </summary>
    public async Task<T> WithLoadAsync<T>(Func<CancellationToken, Task<T>> load, CancellationToken token)
    {
        using var work = await lifetime.EnterAsync(token).ConfigureAwait(false);
        return await load(work.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns fallback when the lifetime cannot be entered, when load throws cancellation while
    /// the work token is cancelled, or when that token is cancelled by the time load finishes, even
    /// if load produced a result.
    /// </summary>
    public async Task<T> TryWithLoadAsync<T>(Func<CancellationToken, Task<T>> load, T fallback, CancellationToken token)
    {
        var work = await lifetime.TryEnterAsync(token).ConfigureAwait(false);
        if (work is null) return fallback;
        using var _ = work;
        T result;
        try { result = await load(work.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (work.Token.IsCancellationRequested) { return fallback; }
        return work.Token.IsCancellationRequested ? fallback : result;
    }

    /// <summary>
    /// Non-throwing callers use TryEnterAsync, which may yield null, and then fallback is returned
    /// without touching the database.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<SqliteConnection, CancellationToken, T> action, T fallback, CancellationToken token, bool create = true, bool throwOnCancellation = true)
    {
        using var work = throwOnCancellation ? await lifetime.EnterAsync(token).ConfigureAwait(false) : await lifetime.TryEnterAsync(token).ConfigureAwait(false);
        if (work is null) return fallback;
        var cancellation = work.Token;
        // The token reaches Task.Run only for throwing callers; others pass None so the task
        // always starts and cancellation is reported through the action's return value.
        return await Task.Run(() =>
        {
            if (!create && !File.Exists(DatabasePath)) return fallback;
            using var connection = Open(cancellation, throwOnCancellation);
            if (connection is null) return fallback;
            return action(connection, cancellation);
        }, throwOnCancellation ? cancellation : CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws when the caller asked for exceptions; otherwise returns false once the token is
    /// cancelled.
    /// </summary>
    private static bool CanContinue(CancellationToken cancellation, bool throwOnCancellation)
    {
        if (throwOnCancellation) cancellation.ThrowIfCancellationRequested();
        return !cancellation.IsCancellationRequested;
    }


    /// <summary>
    /// Returns null when trimming is cancelled for a non-throwing caller; that path and any
    /// exception dispose the connection because success stays false.
    /// </summary>
    private SqliteConnection? Open(CancellationToken cancellation, bool throwOnCancellation)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        // Pooling is off so each connection is fully closed on disposal; DefaultTimeout is in
        // seconds.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false, DefaultTimeout = 2 }.ToString());
        var success = false;
        try
        {
            connection.Open();
            // page_size and auto_vacuum take effect when SQLite creates the file, and
            // max_page_count caps it at limitBytes / 4096 pages (262144 for 1 GiB). The Usage row
            // is seeded once with zero, and the two triggers add or subtract each entry's Cost.
            using (var setup = Command(connection, $"""
                PRAGMA page_size={PageSize};
                PRAGMA auto_vacuum=FULL;
                PRAGMA max_page_count={limitBytes / PageSize};
                PRAGMA synchronous=NORMAL;
                CREATE TABLE IF NOT EXISTS Entries(Photo TEXT PRIMARY KEY,Version TEXT NOT NULL,Image BLOB NOT NULL,Cost INTEGER NOT NULL,Used INTEGER NOT NULL);
                CREATE INDEX IF NOT EXISTS IX_Entries_Used ON Entries(Used,Photo);
                CREATE TABLE IF NOT EXISTS Usage(Bytes INTEGER NOT NULL);
                INSERT INTO Usage SELECT 0 WHERE NOT EXISTS(SELECT 1 FROM Usage);
                CREATE TRIGGER IF NOT EXISTS EntryAdded AFTER INSERT ON Entries BEGIN UPDATE Usage SET Bytes=Bytes+new.Cost; END;
                CREATE TRIGGER IF NOT EXISTS EntryRemoved AFTER DELETE ON Entries BEGIN UPDATE Usage SET Bytes=Bytes-old.Cost; END;
                """))
                setup.ExecuteNonQuery();
            using var usage = Command(connection, "SELECT Bytes FROM Usage");
            // When recorded usage exceeds the write target, the oldest entries are evicted in one
            // transaction until usage is at most 90% of the target, the same headroom
            // WriteCoreAsync keeps.
            if ((long)usage.ExecuteScalar()! > limitBytes - 4L * 8192)
            {
                using var transaction = connection.BeginTransaction();
                // The usage command was created without a transaction, so it is attached before
                // running alongside the eviction deletes.
                usage.Transaction = transaction;
                using var evict = Command(connection, "DELETE FROM Entries WHERE Photo=(SELECT Photo FROM Entries ORDER BY Used,Photo LIMIT 1)", transaction);
                while ((long)usage.ExecuteScalar()! > (limitBytes - 4L * 8192) * 9 / 10)
                {
                    if (!CanContinue(cancellation, throwOnCancellation)) return null;
                    evict.ExecuteNonQuery();
                }
                if (!CanContinue(cancellation, throwOnCancellation)) return null;
                transaction.Commit();
                using var shrink = Command(connection, $"PRAGMA max_page_count={limitBytes / PageSize}");
                shrink.ExecuteNonQuery();
            }
            success = true;
            return connection;
        }
        finally
        {
            if (!success) connection.Dispose();
        }
    }

    /// <summary>
    /// Binds the SQL and, when given, the transaction; callers own and dispose the returned
    /// command.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        return command;
    }
}
