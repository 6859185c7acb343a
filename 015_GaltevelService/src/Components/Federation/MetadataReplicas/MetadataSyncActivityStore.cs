/*
 * Keeps a local SQLite log of synchronization episodes. BeginAsync inserts a Running row and
 * returns its id. FinishAsync later overwrites that row's state, counts and error fields.
 * ReadAsync pages rows newest first. Each public method waits on the same one-permit semaphore,
 * opens a fresh connection through OpenAsync and disposes it before releasing, so calls on one
 * instance run one at a time. The first successful OpenAsync creates the schema and prunes old
 * rows, and each insert prunes again.
 */
using System.Data.Common;
using Galtevel.Modules.Federation.Identity;
using Microsoft.Data.Sqlite;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

/// <summary>One metadata synchronization episode. Ids come from a monotonic
/// sqlite AUTOINCREMENT so a cursor survives server restarts.</summary>
public sealed record MetadataSyncActivity(
    long Id,
    string ServerId,
    string? Name,
    string? LibraryEpoch,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    string State,
    string Phase,
    long ProcessedCount,
    long ResourceCount,
    string? ErrorCode,
    string? Error);

/// <summary>
/// NextBeforeId is the id of the last returned entry when more rows exist, and the caller passes it
/// back as beforeId to get the next page; null means nothing older matched.
/// </summary>
public sealed record MetadataSyncActivityPage(
    IReadOnlyList<MetadataSyncActivity> Entries,
    long? NextBeforeId);

/// <summary>Durable activity log under <c>"metadata-replicas/sync-activity.db"</c>
/// in the federation data directory. The most recent 5000 rows updated within
/// the last 30 days are kept, and rows still Running when the store is first
/// opened are marked Interrupted.</summary>
public sealed class MetadataSyncActivityStore
{
    /// <summary>
    /// PruneAsync uses this value as the OFFSET of its subquery, so changing it changes how many of
    /// the highest ids survive.
    /// </summary>
    public const int MaxEntries = 5000;

    private readonly IFederationDataDirectory _directory;
    /// <summary>
    /// This single-permit semaphore serializes every read and write on this instance. It also
    /// guards _initialized, which is only read and set inside OpenAsync while the permit is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    /// <summary>
    /// This flag is set after the first successful schema setup and is never reset, so the
    /// Running-to-Interrupted sweep runs once per instance.
    /// </summary>
    private bool _initialized;

    public MetadataSyncActivityStore(IFederationDataDirectory directory)
    {
        _directory = directory;
    }

    public async Task<long> BeginAsync(string serverId, string? name, string? epoch, string phase, CancellationToken ct)
    {
        // The wait sits outside the try, so a cancelled wait does not Release a permit it never
        // took.
        await _gate.WaitAsync(ct);
        try
        {
            await using var db = await OpenAsync(ct);
            await using var command = db.CreateCommand();
            // last_insert_rowid runs on the same connection right after the insert, so it returns
            // this row's id. Started and updated begin equal.
            command.CommandText =
                "INSERT INTO activity(server_id,name,epoch,started,updated,state,phase,processed,resources) " +
                "VALUES($server,$name,$epoch,$now,$now,'Running',$phase,0,0); SELECT last_insert_rowid();";
            command.Parameters.AddWithValue("$server", serverId);
            command.Parameters.AddWithValue("$name", Limit(name, 256));
            command.Parameters.AddWithValue("$epoch", epoch ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$phase", phase);
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var id = (long)(await command.ExecuteScalarAsync(ct))!;
            // The new row has the highest id and an updated time of now, so this prune cannot
            // remove it. Only rows past MaxEntries or older than the cutoff are removed.
            await PruneAsync(db, ct);
            return id;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task FinishAsync(
        long id,
        string state,
        string? phase,
        long processed,
        long resources,
        string? errorCode,
        string? error,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await using var db = await OpenAsync(ct);
            await using var command = db.CreateCommand();
            // COALESCE keeps the stored phase when phase is null, but the error columns are
            // replaced outright, so null clears them. An id that was pruned or never existed
            // updates nothing and raises no error.
            command.CommandText =
                "UPDATE activity SET updated=$now,state=$state,phase=COALESCE($phase,phase),processed=$processed," +
                "resources=$resources,error_code=$code,error=$error WHERE id=$id";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$state", state);
            command.Parameters.AddWithValue("$phase", phase ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$processed", processed);
            command.Parameters.AddWithValue("$resources", resources);
            command.Parameters.AddWithValue("$code", Limit(errorCode, 128));
            command.Parameters.AddWithValue("$error", Limit(error, 2048));
            await command.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<MetadataSyncActivityPage> ReadAsync(
        string? serverId,
        long? beforeId,
        int take,
        CancellationToken ct)
    {
        // take is bounded to 1..100, so 0 becomes 1 and 500 becomes 100.
        take = Math.Clamp(take, 1, 100);
        await _gate.WaitAsync(ct);
        try
        {
            await using var db = await OpenAsync(ct);
            await using var command = db.CreateCommand();
            // This is keyset paging by id: only rows below beforeId are read, newest first. A null
            // $server or $before turns that filter off. The activity_server index on
            // (server_id,id) matches the filtered form.
            command.CommandText =
                "SELECT id,server_id,name,epoch,started,updated,state,phase,processed,resources,error_code,error " +
                "FROM activity WHERE ($server IS NULL OR server_id=$server) " +
                "AND ($before IS NULL OR id<$before) ORDER BY id DESC LIMIT $take";
            command.Parameters.AddWithValue("$server", serverId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$before", (object?)beforeId ?? DBNull.Value);
            // One extra row is fetched only to learn whether another page exists; take 20 asks for
            // 21.
            command.Parameters.AddWithValue("$take", take + 1);
            var rows = new List<MetadataSyncActivity>();
            await using var reader = await command.ExecuteReaderAsync(ct);

            // This helper maps DBNull to null and is used only for name, epoch, error_code and
            // error, which are the columns declared without NOT NULL.
            string? Nullable(int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

            while (await reader.ReadAsync(ct))
                rows.Add(new MetadataSyncActivity(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    Nullable(2),
                    Nullable(3),
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(4)),
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(5)),
                    reader.GetString(6),
                    reader.GetString(7),
                    reader.GetInt64(8),
                    reader.GetInt64(9),
                    Nullable(10),
                    Nullable(11)));
            // If take is 20 and 21 rows came back, the 21st is dropped and NextBeforeId is the
            // 20th row's id. The next call with that beforeId then starts at the 21st row.
            var hasNext = rows.Count > take;
            if (hasNext) rows.RemoveAt(take);
            return new MetadataSyncActivityPage(rows, hasNext ? rows[^1].Id : null);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        // The subdirectory is created on every open, which does nothing when it already exists.
        var directory = Path.Combine(_directory.Ensure(), "metadata-replicas");
        Directory.CreateDirectory(directory);
        // With pooling off, each call really opens and closes the file. DefaultTimeout sets the
        // command timeout in seconds.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(directory, "sync-activity.db"),
            Pooling = false,
            DefaultTimeout = 5,
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            await connection.OpenAsync(ct);
            await using var pragma = connection.CreateCommand();
            // A negative cache_size is measured in KiB, about 2 MiB here. WAL journaling and a 1
            // MiB journal size limit are requested on every connection.
            pragma.CommandText =
                "PRAGMA cache_size=-2048; PRAGMA journal_mode=WAL; PRAGMA journal_size_limit=1048576;";
            await pragma.ExecuteNonQueryAsync(ct);
            // If any setup step throws, _initialized stays false and the next open retries the
            // whole block, sweep included.
            if (!_initialized)
            {
                await using var command = connection.CreateCommand();
                // Any BeginAsync on this instance reaches this block before its insert, so rows
                // still Running here come from an earlier instance or process.
                command.CommandText =
                    "CREATE TABLE IF NOT EXISTS activity(id INTEGER PRIMARY KEY AUTOINCREMENT, server_id TEXT NOT NULL,\n" +
                    "    name TEXT, epoch TEXT, started INTEGER NOT NULL, updated INTEGER NOT NULL, state TEXT NOT NULL,\n" +
                    "    phase TEXT NOT NULL, processed INTEGER NOT NULL, resources INTEGER NOT NULL, error_code TEXT, error TEXT);\n" +
                    "CREATE INDEX IF NOT EXISTS activity_server ON activity(server_id,id);\n" +
                    "UPDATE activity SET state='Interrupted' WHERE state='Running';";
                await command.ExecuteNonQueryAsync(ct);
                await PruneAsync(connection, ct);
                _initialized = true;
            }

            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    private static async Task PruneAsync(SqliteConnection db, CancellationToken ct)
    {
        await using var command = db.CreateCommand();
        // A row is deleted if its updated time is over 30 days old or if its id falls outside the
        // MaxEntries highest ids. LIMIT -1 means no limit in SQLite, so the subquery yields every
        // id after the first MaxEntries.
        command.CommandText =
            "DELETE FROM activity WHERE updated<$cutoff OR id IN " +
            "(SELECT id FROM activity ORDER BY id DESC LIMIT -1 OFFSET $max);";
        command.Parameters.AddWithValue("$cutoff", DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeMilliseconds());
        command.Parameters.AddWithValue("$max", MaxEntries);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// This turns null into DBNull for the parameter and cuts longer strings to maximum UTF-16
    /// chars; a 300-char name keeps its first 256.
    /// </summary>
    private static object Limit(string? value, int maximum)
    {
        if (value is null) return DBNull.Value;
        return value.Length <= maximum ? value : value[..maximum];
    }
}
