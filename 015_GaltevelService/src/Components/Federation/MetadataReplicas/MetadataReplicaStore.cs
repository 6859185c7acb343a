/*
 * Each public method opens its own connection to the replica file, so every call stands alone.
 * Writes run in one transaction. Reads of the active generation run in a deferred transaction, so
 * the status and the rows come from one snapshot. The single state row holds the active
 * generation, the feed checkpoint as JSON and the sync state as JSON. ApplyAsync advances the
 * checkpoint page by page. The static helpers let callers that already hold a connection read
 * status and catalog pages and run statements.
 */
using System.Globalization;
using Galtevel.Modules.Federation.Identity;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

/// <summary>
/// The local replica of one managed library: a SQLite file per server and library epoch under
/// "metadata-replicas" in the federation data directory. Rows belong to a source generation; the
/// active one answers queries while a new generation fills, and replaces it once complete.
/// </summary>
public sealed class MetadataReplicaStore(IFederationDataDirectory directory)
{
    /// <summary>
    /// The CHECK on id pins state to one row, and INSERT OR IGNORE seeds it, so later UPDATEs
    /// always find a row. Every data table keys on generation first, so a filling generation and
    /// the active one share a table without clashing.
    /// </summary>
    private const string Schema = """
CREATE TABLE IF NOT EXISTS state(id INTEGER PRIMARY KEY CHECK(id=1), active_generation TEXT,
    active_sequence INTEGER NOT NULL DEFAULT 0, checkpoint TEXT, sync TEXT);
INSERT OR IGNORE INTO state(id) VALUES(1);
CREATE TABLE IF NOT EXISTS resources(generation TEXT NOT NULL, id INTEGER NOT NULL, revision INTEGER NOT NULL,
    json TEXT NOT NULL, path TEXT, file_name TEXT, created INTEGER, file_created INTEGER, file_modified INTEGER,
    played INTEGER, tags INTEGER NOT NULL DEFAULT 0, health TEXT, posting_bytes INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(generation,id)) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS postings(generation TEXT NOT NULL, resource_id INTEGER NOT NULL, ordinal INTEGER NOT NULL,
    pool INTEGER NOT NULL, property_id INTEGER NOT NULL, value_key TEXT, range_type TEXT, range_value TEXT,
    PRIMARY KEY(generation,resource_id,ordinal)) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS catalog(generation TEXT NOT NULL, kind TEXT NOT NULL, key TEXT NOT NULL, json TEXT NOT NULL,
    PRIMARY KEY(generation,kind,key)) WITHOUT ROWID;
""";

    /// <summary>Opens the replica's file with its schema and the collations its queries name.</summary>
    public async Task<SqliteConnection> OpenAsync(ReplicaIdentity identity, CancellationToken ct)
    {
        // The folder is created on every open; CreateDirectory does nothing when it already
        // exists.
        var folder = Directory.CreateDirectory(Path.Combine(directory.Ensure(), "metadata-replicas")).FullName;
        // With pooling off, disposing the connection closes the file. DefaultTimeout gives
        // commands 5 seconds.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(folder, $"{identity.ServerId}-{identity.LibraryEpoch}.db"),
            Pooling = false,
            DefaultTimeout = 5
        }.ToString());
        // Collations are registered on each connection before any query that names them runs.
        // replica_filename compares ordinally, ignoring case.
        connection.CreateCollation("replica_filename", (x, y) => string.Compare(x, y, StringComparison.OrdinalIgnoreCase));
        // Compares as numbers, so "10" sorts after "9.5", whereas text order would put it first; a
        // value that is not a decimal makes decimal.Parse throw.
        connection.CreateCollation("replica_decimal", (x, y) =>
            decimal.Parse(x, CultureInfo.InvariantCulture).CompareTo(decimal.Parse(y, CultureInfo.InvariantCulture)));
        try
        {
            await connection.OpenAsync(ct);
            // The schema runs on every open and is idempotent through IF NOT EXISTS and INSERT OR
            // IGNORE; WAL lets readers continue while a writer commits.
            await ExecuteAsync(connection, null, "PRAGMA journal_mode=WAL;" + Schema, ct);
            return connection;
        }
        catch
        {
            // A failed open or schema step disposes the connection so the file is not held open.
            await connection.DisposeAsync();
            throw;
        }
    }

    public static async Task ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // A null value is bound as DBNull so the column receives SQL NULL.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>The replica's status; throws ReplicaNotReadyException until a generation is complete.</summary>
    public static async Task<ReplicaStatus> RequireActiveAsync(SqliteConnection connection, SqliteTransaction? transaction, CancellationToken ct)
    {
        var status = await ReadStatusAsync(connection, transaction, ct);
        // ActiveGeneration stays null until ApplyAsync completes a first generation.
        return status.ActiveGeneration is null ? throw new ReplicaNotReadyException() : status;
    }

    public static async Task<ReplicaSyncState> ReadSyncStateAsync(SqliteConnection connection, SqliteTransaction? transaction, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT sync FROM state WHERE id=1";
        // A state row whose sync column was never written yields a default state.
        return await command.ExecuteScalarAsync(ct) is string json
            ? JsonConvert.DeserializeObject<ReplicaSyncState>(json)!
            : new ReplicaSyncState();
    }

    public async Task<ReplicaSyncState> GetSyncStateAsync(ReplicaIdentity identity, CancellationToken ct)
    {
        await using var connection = await OpenAsync(identity, ct);
        return await ReadSyncStateAsync(connection, null, ct);
    }

    public async Task UpdateSyncStateAsync(ReplicaIdentity identity, Func<ReplicaSyncState, ReplicaSyncState> update, CancellationToken ct)
    {
        await using var connection = await OpenAsync(identity, ct);
        await using var transaction = connection.BeginTransaction();
        // BeginTransaction takes the write lock before the read, so two concurrent updates cannot
        // both read the old state and lose one change.
        var state = update(await ReadSyncStateAsync(connection, transaction, ct));
        await ExecuteAsync(connection, transaction, "UPDATE state SET sync=$sync WHERE id=1", ct,
            ("$sync", JsonConvert.SerializeObject(state)));
        await transaction.CommitAsync(ct);
    }

    public async Task<ReplicaStatus> GetStatusAsync(ReplicaIdentity identity, CancellationToken ct)
    {
        await using var connection = await OpenAsync(identity, ct);
        return await ReadStatusAsync(connection, null, ct);
    }

    /// <summary>
    /// Applies one page of the source's feed. A page of another generation than the active one
    /// fills that generation, which becomes active (and the old one goes) once the page completes it.
    /// </summary>
    public async Task ApplyAsync(ReplicaIdentity identity, ReplicaBatch batch, CancellationToken ct)
    {
        await using var connection = await OpenAsync(identity, ct);
        await using var transaction = connection.BeginTransaction();
        var status = await ReadStatusAsync(connection, transaction, ct);
        // A page built for an older checkpoint throws, and disposing the uncommitted transaction
        // leaves nothing of it applied.
        if (batch.Expected is not null && batch.Expected != status.Checkpoint) throw new ReplicaCheckpointConflictException();
        // The generation comes from the page's next checkpoint, so every row of this page is
        // written under it.
        var generation = batch.Next.Generation!;
        // A page with no expected checkpoint starts its generation over, so leftovers of an
        // earlier, interrupted fill of the same generation are removed first.
        if (batch.Expected is null)
            await ExecuteAsync(connection, transaction,
                "DELETE FROM resources WHERE generation=$g; DELETE FROM postings WHERE generation=$g; DELETE FROM catalog WHERE generation=$g;",
                ct, ("$g", generation));
        // Deleted and upserted ids both lose their rows and postings first, so an upsert replaces
        // a resource whole and leaves no stale postings.
        foreach (var id in batch.Deletes.Concat(batch.Upserts.Select(u => u.ResourceId)))
            await ExecuteAsync(connection, transaction,
                "DELETE FROM resources WHERE generation=$g AND id=$id; DELETE FROM postings WHERE generation=$g AND resource_id=$id;",
                ct, ("$g", generation), ("$id", id));
        foreach (var resource in batch.Upserts)
        {
            var sort = resource.Sort;
            // Dates are stored as ticks so they sort numerically. The health score is stored as
            // invariant-culture text. posting_bytes sums each posting's value-key and range-value
            // lengths: a key "ab" and a range "2020" give 6.
            await ExecuteAsync(connection, transaction, """
INSERT INTO resources(generation,id,revision,json,path,file_name,created,file_created,file_modified,played,tags,health,posting_bytes)
VALUES($g,$id,$revision,$json,$path,$file,$created,$fileCreated,$fileModified,$played,$tags,$health,$bytes)
""", ct, ("$g", generation), ("$id", resource.ResourceId), ("$revision", resource.Revision), ("$json", resource.ResourceJson),
                ("$path", sort.Path), ("$file", sort.FileName), ("$created", sort.CreateDt.Ticks), ("$fileCreated", sort.FileCreateDt.Ticks),
                ("$fileModified", sort.FileModifyDt.Ticks), ("$played", sort.PlayedAt?.Ticks), ("$tags", (int)sort.Tags),
                ("$health", sort.HealthScore?.ToString(CultureInfo.InvariantCulture)),
                ("$bytes", resource.Postings.Sum(p => (long)(p.ValueKey?.Length ?? 0) + (p.RangeValue?.Value.Length ?? 0))));
            // Ordinals count from 0 per resource, giving each posting a distinct key within its
            // generation and resource.
            var ordinal = 0;
            foreach (var posting in resource.Postings)
                await ExecuteAsync(connection, transaction, """
INSERT INTO postings(generation,resource_id,ordinal,pool,property_id,value_key,range_type,range_value)
VALUES($g,$id,$ordinal,$pool,$property,$value,$rangeType,$rangeValue)
""", ct, ("$g", generation), ("$id", resource.ResourceId), ("$ordinal", ordinal++), ("$pool", (int)posting.Pool),
                    ("$property", posting.PropertyId), ("$value", posting.ValueKey), ("$rangeType", posting.RangeValue?.Type),
                    ("$rangeValue", posting.RangeValue?.Value));
        }
        // Catalog deletes run before upserts, so a key listed in both ends up present.
        foreach (var key in batch.CatalogDeletes)
            await ExecuteAsync(connection, transaction, "DELETE FROM catalog WHERE generation=$g AND kind=$kind AND key=$key", ct,
                ("$g", generation), ("$kind", key.Kind), ("$key", key.Key));
        foreach (var item in batch.CatalogUpserts)
            await ExecuteAsync(connection, transaction, "INSERT OR REPLACE INTO catalog(generation,kind,key,json) VALUES($g,$kind,$key,$json)", ct,
                ("$g", generation), ("$kind", item.Kind), ("$key", item.Key), ("$json", item.Json));
        // The stored checkpoint becomes the page's next one, which the following page must name as
        // its expected checkpoint.
        await ExecuteAsync(connection, transaction, "UPDATE state SET checkpoint=$checkpoint WHERE id=1", ct,
            ("$checkpoint", JsonConvert.SerializeObject(batch.Next)));
        // Complete with no cursor marks the final page of the generation.
        if (batch.Next is { Complete: true, Cursor: null })
        {
            await ExecuteAsync(connection, transaction, "UPDATE state SET active_generation=$g, active_sequence=$sequence WHERE id=1", ct,
                ("$g", generation), ("$sequence", batch.Next.Sequence));
            // Every other generation goes, both the previously active one and any other partial
            // fill.
            await ExecuteAsync(connection, transaction,
                "DELETE FROM resources WHERE generation<>$g; DELETE FROM postings WHERE generation<>$g; DELETE FROM catalog WHERE generation<>$g;",
                ct, ("$g", generation));
        }
        // Until this commit, readers keep seeing the previous checkpoint and active generation.
        await transaction.CommitAsync(ct);
    }

    /// <summary>The active generation's rows of these resource ids, each with its revision.</summary>
    public async Task<IReadOnlyList<ReplicaResourceRow>> GetRowsByIdsAsync(ReplicaIdentity identity, IReadOnlyCollection<int> ids, CancellationToken ct)
    {
        await using var connection = await OpenAsync(identity, ct);
        // Deferred, so it takes no write lock; the status and all the rows are read from one
        // snapshot.
        await using var transaction = connection.BeginTransaction(deferred: true);
        var status = await RequireActiveAsync(connection, transaction, ct);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT id,revision,json FROM resources WHERE generation=$g AND id=$id";
        command.Parameters.AddWithValue("$g", status.ActiveGeneration);
        // A placeholder, so one command is reused and only the id value changes per lookup.
        command.Parameters.AddWithValue("$id", 0);
        var rows = new List<ReplicaResourceRow>();
        // Duplicate ids are looked up once, and ids with no row are skipped; rows come back in the
        // order the ids first appear.
        foreach (var id in ids.Distinct())
        {
            command.Parameters["$id"].Value = id;
            await using var reader = await command.ExecuteReaderAsync(ct);
            if (await reader.ReadAsync(ct)) rows.Add(new(reader.GetInt32(0), reader.GetInt64(1), reader.GetString(2)));
        }
        return rows;
    }

    /// <summary>The active generation's resource JSON of these ids; ids with no row are left out.</summary>
    public async Task<IEnumerable<string>> GetByIdsAsync(ReplicaIdentity identity, IReadOnlyCollection<int> ids, CancellationToken ct)
        => (await GetRowsByIdsAsync(identity, ids, ct)).Select(row => row.ResourceJson);

    public async Task<string> ReadActiveGenerationAsync(ReplicaIdentity identity, CancellationToken ct)
    {
        await using var connection = await OpenAsync(identity, ct);
        return (await RequireActiveAsync(connection, null, ct)).ActiveGeneration!;
    }

    /// <summary>Every catalog entry of one kind in the active generation, in key order.</summary>
    public async Task<IReadOnlyList<ReplicaCatalog>> ReadCatalogAllAsync(ReplicaIdentity identity, string kind, CancellationToken ct)
    {
        await using var connection = await OpenAsync(identity, ct);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var generation = (await RequireActiveAsync(connection, transaction, ct)).ActiveGeneration!;
        // With no start key and a limit of int.MaxValue, one call returns the whole kind.
        return await ReadCatalogPageAsync(connection, transaction, generation, kind, null, int.MaxValue, ct);
    }

    /// <summary>Up to <paramref name="limit"/> catalog entries of one kind after the key <paramref name="after"/>, in key order.</summary>
    public static async Task<IReadOnlyList<ReplicaCatalog>> ReadCatalogPageAsync(SqliteConnection connection, SqliteTransaction? transaction,
        string generation, string kind, string? after, int limit, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Keyset paging: a null $after starts at the first key, and passing a page's last key
        // returns the page after it.
        command.CommandText = "SELECT key,json FROM catalog WHERE generation=$g AND kind=$kind AND ($after IS NULL OR key>$after) ORDER BY key LIMIT $limit";
        command.Parameters.AddWithValue("$g", generation);
        command.Parameters.AddWithValue("$kind", kind);
        // A null key must be bound as DBNull for the $after IS NULL test to hold.
        command.Parameters.AddWithValue("$after", (object?)after ?? DBNull.Value);
        command.Parameters.AddWithValue("$limit", limit);
        var page = new List<ReplicaCatalog>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) page.Add(new(kind, reader.GetString(0), reader.GetString(1)));
        return page;
    }

    /// <summary>
    /// The type, name and order of each property definition named "pool:id" in the catalog of
    /// <paramref name="generation"/>; a generation no longer active is a checkpoint conflict.
    /// </summary>
    public async Task<Dictionary<string, ReplicaPropertyDisplay>> ReadPropertyDisplayAsync(ReplicaIdentity identity, string generation,
        IReadOnlyCollection<string> keys, CancellationToken ct)
    {
        await using var connection = await OpenAsync(identity, ct);
        await using var transaction = connection.BeginTransaction(deferred: true);
        if ((await RequireActiveAsync(connection, transaction, ct)).ActiveGeneration != generation)
            throw new ReplicaCheckpointConflictException();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Reads the type, name and order fields straight from the catalog JSON; a missing order
        // reads as 0.
        command.CommandText = "SELECT json_extract(json,'$.type'),json_extract(json,'$.name'),coalesce(json_extract(json,'$.order'),0) FROM catalog WHERE generation=$g AND kind='properties' AND key=$key";
        command.Parameters.AddWithValue("$g", generation);
        // A placeholder; each key replaces it before the command runs.
        command.Parameters.AddWithValue("$key", "");
        var displays = new Dictionary<string, ReplicaPropertyDisplay>();
        foreach (var key in keys)
        {
            command.Parameters["$key"].Value = key;
            await using var reader = await command.ExecuteReaderAsync(ct);
            // A missing key and an entry whose JSON has no type are both left out of the result.
            if (await reader.ReadAsync(ct) && !reader.IsDBNull(0))
                displays[key] = new(reader.GetInt32(0), reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetInt32(2));
        }
        return displays;
    }

    private static async Task<ReplicaStatus> ReadStatusAsync(SqliteConnection connection, SqliteTransaction? transaction, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Before any generation is active, active_generation is NULL: the first count is then 0,
        // and IS NOT counts every row as belonging to other generations.
        command.CommandText = """
SELECT active_generation, active_sequence, checkpoint,
    (SELECT COUNT(*) FROM resources WHERE generation=state.active_generation),
    (SELECT COUNT(*) FROM resources WHERE generation IS NOT state.active_generation)
FROM state WHERE id=1
""";
        await using var reader = await command.ExecuteReaderAsync(ct);
        // The result of ReadAsync is not checked, because the schema always seeds the state row.
        await reader.ReadAsync(ct);
        // With no checkpoint stored yet, the status gets an empty one at sequence 0 that is not
        // complete.
        var checkpoint = reader.IsDBNull(2)
            ? new ReplicaCheckpoint(null, 0, null, false)
            : JsonConvert.DeserializeObject<ReplicaCheckpoint>(reader.GetString(2))!;
        // The argument order is: checkpoint, active generation, active row count, active sequence,
        // other-generation row count.
        return new ReplicaStatus(checkpoint, reader.IsDBNull(0) ? null : reader.GetString(0), reader.GetInt64(3),
            reader.GetInt64(1), reader.GetInt64(4));
    }
}
