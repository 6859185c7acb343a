/*
 * Runs read-only queries against one owner's SQLite metadata replica: dashboard totals, paged
 * resource search, per-value resource counts, keyword suggestions and chunked rule scans. Each
 * public entry point takes one of two process-wide query slots, opens the replica, begins a
 * deferred transaction and reads the active generation, and every later statement in that call
 * filters on that generation. Searches are compiled from input models into a domain filter tree,
 * validated, then evaluated chunk by chunk. Resource ids are read in ascending batches capped by
 * posting bytes, their postings become in-memory value and range indexes, and the filter tree
 * reduces to id sets that fill a temporary matches table for the page or count reader. Byte and
 * item budgets throw ReplicaBudgetExceededException rather than return partial data.
 */
using System.Collections;
using System.Text;
using System.Text.Json.Nodes;
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Abstractions.Models.Input;
using Galtevel.RenviRix.Business.Extensions;
using Galtevel.Modules.Federation.Security;
using Galtevel.Modules.Property.Abstractions.Components;
using Galtevel.Modules.Property.Extensions;
using Galtevel.Service.Extensions;
using Galtevel.Service.Models.View;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using PropertySystem = Galtevel.Modules.Property.PropertySystem;
using ResourceProperty = Galtevel.RenviRix.Models.Constants.ResourceProperty;
using ResourceSearchSortableProperty = Galtevel.RenviRix.Models.Constants.Aos.ResourceSearchSortableProperty;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

/// <summary>Queries a SQLite generation without leaving its snapshot transaction.</summary>
public sealed class MetadataReplicaQuery(MetadataReplicaStore store)
{
    /// <summary>
    /// Upper bound on ids per chunk in ReadChunkAsync; the posting byte budget can make a chunk
    /// smaller, never larger.
    /// </summary>
    public const int ResourceChunkSize = 256;
    /// <summary>
    /// Posting bytes allowed per chunk (4 MiB). A single resource above it makes ReadChunkAsync
    /// throw, because it could never fit in any chunk.
    /// </summary>
    public const int PostingChunkBytes = 4194304;

    /// <summary>
    /// Static, so the two slots are shared by every instance. Each public method awaits a slot
    /// before its try block and releases it in finally, so a cancelled wait never releases a slot
    /// it did not take.
    /// </summary>
    private static readonly SemaphoreSlim QuerySlots = new(2, 2);

    private MetadataReplicaStore replicaStore = store;

    /// <summary>Loads dashboard totals and media-library aggregates from one SQLite snapshot.</summary>
    public async Task<DashboardResourceOverviewViewModel> DashboardAsync(
        ReplicaIdentity owner,
        DateTime monday,
        DateTime now,
        CancellationToken ct)
    {
        // Waiting outside the try keeps Release paired with a successful wait; a cancelled wait
        // throws before the finally is reachable.
        await QuerySlots.WaitAsync(ct);
        try
        {
            await using var connection = await replicaStore.OpenAsync(owner, ct);
            // A deferred SQLite transaction takes its read snapshot at the first statement, so the
            // status read below and every later query see the same committed data.
            await using var transaction = connection.BeginTransaction(deferred: true);
            // ActiveGeneration from this status is the filter value for every table read in this
            // method.
            var state = await MetadataReplicaStore.RequireActiveAsync(connection, transaction, ct);
            var syncState = await MetadataReplicaStore.ReadSyncStateAsync(connection, transaction, ct);
            // Only the dashboard checks the sync state; it refuses with status 503 while a refresh
            // is pending instead of showing counts from a partly refreshed replica.
            if (syncState.RefreshPending) throw new FederationAccessException("MetadataRefreshPending", 503, "The latest resource data is still syncing.");
            var generation = state.ActiveGeneration;

            await using var totals = connection.CreateCommand();
            totals.Transaction = transaction;
            // One pass over the generation's resources: total, rows with a non-empty path, rows
            // created inside the inclusive range, plus two catalog counts. A NULL path makes path
            // <> '' NULL, so such rows are not counted as local.
            totals.CommandText = """
SELECT COUNT(*), COUNT(CASE WHEN path <> '' THEN 1 END),
    COUNT(CASE WHEN created BETWEEN $monday AND $now THEN 1 END),
    (SELECT COUNT(*) FROM catalog WHERE generation=$g AND kind='collections'),
    (SELECT COUNT(*) FROM catalog WHERE generation=$g AND kind='mediaLibraries')
FROM resources WHERE generation=$g
""";
            totals.Parameters.AddWithValue("$g", generation);
            // The created column is compared with DateTime.Ticks, so both bounds are passed as
            // ticks and BETWEEN includes both ends.
            totals.Parameters.AddWithValue("$monday", monday.Ticks);
            totals.Parameters.AddWithValue("$now", now.Ticks);
            DashboardResourceOverviewViewModel overview;
            await using (var reader = await totals.ExecuteReaderAsync(ct))
            {
                // An aggregate without GROUP BY always yields exactly one row, so the ReadAsync
                // result needs no check.
                await reader.ReadAsync(ct);
                var resources = reader.GetInt32(0);
                // Pending is derived rather than queried: with 10 resources of which 7 have a
                // path, PendingResourceCount is 10 - 7 = 3.
                var local = reader.GetInt32(1);
                overview = new DashboardResourceOverviewViewModel
                {
                    TotalResourceCount = resources,
                    LocalResourceCount = local,
                    PendingResourceCount = resources - local,
                    ThisWeekAddedCount = reader.GetInt32(2),
                    CollectionCount = reader.GetInt32(3),
                    MediaLibraryCount = reader.GetInt32(4)
                };
            }

            // The command is reused, so $g stays bound and the new parameters are added to it.
            // Each media library is counted by distinct resources whose postings for the given
            // pool and property carry the library key; the LEFT JOIN keeps libraries with no
            // members at 0.
            totals.CommandText = """
WITH membership AS (
    SELECT value_key, COUNT(DISTINCT resource_id) AS count
    FROM postings
    WHERE generation=$g AND pool=$pool AND property_id=$property AND value_key IS NOT NULL
    GROUP BY value_key
)
SELECT CAST(c.key AS INTEGER) AS id, json_extract(c.json,'$.name'), COALESCE(m.count,0) AS resources
FROM catalog AS c LEFT JOIN membership AS m ON m.value_key=c.key
WHERE c.generation=$g AND c.kind='mediaLibraries'
ORDER BY resources DESC, id LIMIT $limit
""";
            totals.Parameters.AddWithValue("$pool", (int)PropertyPool.Internal);
            totals.Parameters.AddWithValue("$property", 25);
            // Largest libraries first, ties broken by ascending id, at most six rows.
            totals.Parameters.AddWithValue("$limit", 6);
            // The first reader was disposed when its using block ended, which lets the same
            // command execute again here.
            await using var libraries = await totals.ExecuteReaderAsync(ct);
            while (await libraries.ReadAsync(ct))
                overview.MediaLibraries.Add(new DashboardMediaLibraryViewModel
                {
                    Id = libraries.GetInt32(0),
                    Name = libraries.IsDBNull(1) ? "" : libraries.GetString(1),
                    ResourceCount = libraries.GetInt32(2)
                });
            return overview;
        }
        finally
        {
            QuerySlots.Release();
        }
    }

    /// <summary>
    /// The prebuilt search ignores the connection; WithMatchesAsync still validates its pages,
    /// owner scopes, tags and filter group before querying.
    /// </summary>
    public Task<ReplicaSearchResult> SearchAsync(ReplicaIdentity identity, ResourceSearch search,
        CancellationToken cancellationToken = default)
        => RunAsync(identity, (_, _, _, _) => Task.FromResult(search), cancellationToken);

    /// <summary>
    /// The input model is compiled inside the snapshot, so property definitions come from the same
    /// generation that is searched.
    /// </summary>
    public Task<ReplicaSearchResult> SearchAsync(ReplicaIdentity identity,
        Galtevel.Service.Models.Input.ResourceSearchInputModel search, CancellationToken cancellationToken = default)
        => RunAsync(identity, (connection, transaction, generation, ct) => CompileAsync(search, connection,
            transaction, generation, ct), cancellationToken);

    /// <summary>Counts every resource referenced by each DB value of one reference property.</summary>
    public Task<Dictionary<string, int>> PropertyValueResourceCountsAsync(
        ReplicaIdentity identity,
        PropertyPool pool,
        int propertyId,
        Galtevel.Service.Models.Input.ResourceSearchInputModel search,
        CancellationToken cancellationToken = default)
        => WithMatchesAsync(identity, (connection, transaction, generation, ct) => CompileAsync(
            search with { Page = 1, PageSize = 1 }, connection, transaction, generation, ct), async (connection,
            transaction, generation, _, _, ct) =>
        {
            // The search was compiled with Page and PageSize of 1 only to pass the page checks;
            // this reader uses the matches table, not a page.
            await using var propertyCommand = connection.CreateCommand();
            propertyCommand.Transaction = transaction;
            propertyCommand.CommandText = "SELECT json FROM catalog WHERE generation=$g AND kind='properties' AND key=$key";
            propertyCommand.Parameters.AddWithValue("$g", generation);
            // Catalog property keys are "pool:id" with the pool's integer value, for example "2:7"
            // for pool value 2 and property id 7.
            propertyCommand.Parameters.AddWithValue("$key", $"{(int)pool}:{propertyId}");
            if (await propertyCommand.ExecuteScalarAsync(ct) is not string definition)
                throw new NotSupportedException("The replica has no definition for the requested property.");
            var property = ParseProperty(definition);
            // Every reference value starts at zero.
            var counts = property.GetReferenceValueIds()
                .Distinct(StringComparer.Ordinal)
                .ToDictionary(value => value, _ => 0);
            // More than 100000 distinct reference values is rejected before any posting is read.
            if (counts.Count > 100000)
                throw new ReplicaBudgetExceededException("The reference-value count response exceeds its item budget.");
            // Posting value keys are looked up by trimmed, lower-cased form. Values differing only
            // in case or surrounding spaces, such as " Foo" and "foo", share the group "foo" and
            // each receives that group's count.
            var normalized = counts.Keys.GroupBy(value => value.Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.ToArray());
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Joining matches counts only resources that passed the search; DISTINCT counts a
            // resource once even when it has several postings with the same value.
            command.CommandText = "SELECT p.value_key,count(DISTINCT p.resource_id) FROM postings p JOIN matches m ON m.id=p.resource_id WHERE p.generation=$g AND p.pool=$pool AND p.property_id=$property AND p.value_key IS NOT NULL GROUP BY p.value_key";
            command.Parameters.AddWithValue("$g", generation);
            command.Parameters.AddWithValue("$pool", (int)pool);
            command.Parameters.AddWithValue("$property", propertyId);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                if (normalized.TryGetValue(reader.GetString(0), out var values))
                    foreach (var value in values) counts[value] = checked((int)reader.GetInt64(1));
            return counts;
        }, cancellationToken);

    /// <summary>Returns keyword matches from cached media-library names and custom property values.</summary>
    public async Task<IReadOnlyList<string>> KeywordRecommendationsAsync(
        ReplicaIdentity identity,
        string keyword,
        int maxCount = 10,
        CancellationToken cancellationToken = default)
    {
        // Bounds are enforced before a query slot is taken: maxCount must be 1 to 100 and the
        // keyword at most 4096 characters.
        if (maxCount < 1 || maxCount > 100 || keyword.Length > 4096)
            throw new ArgumentOutOfRangeException(nameof(maxCount));

        await QuerySlots.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await replicaStore.OpenAsync(identity, cancellationToken);
            await using var transaction = connection.BeginTransaction(deferred: true);
            var state = await MetadataReplicaStore.RequireActiveAsync(connection, transaction, cancellationToken);
            var generation = state.ActiveGeneration;
            var recommendations = new List<string>();
            // Shared by both phases, so a text found as a library name and again as a property
            // display value is returned once; comparison is ordinal.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Reading in key order makes the library phase return the same names for the same
                // snapshot.
                command.CommandText = "SELECT json FROM catalog WHERE generation=$g AND kind='mediaLibraries' ORDER BY key";
                command.Parameters.AddWithValue("$g", generation);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (recommendations.Count < maxCount && await reader.ReadAsync(cancellationToken))
                {
                    var definition = JObject.Parse(reader.GetString(0));
                    var name = definition.GetValue("name", StringComparison.OrdinalIgnoreCase)?.ToObject<string>();
                    // Matching is ordinal and case-sensitive; an empty keyword matches every named
                    // library.
                    if (name?.Contains(keyword, StringComparison.Ordinal) == true && seen.Add(name))
                        recommendations.Add(name);
                }
            }
            // Libraries alone filled the quota, so property values are never scanned.
            if (recommendations.Count == maxCount) return recommendations;

            var properties = await ReadPropertiesAsync(connection, transaction, generation, cancellationToken);
            // Only custom-pool properties whose search handler builds a keyword filter take part,
            // keyed by property id for lookup while scanning resources.
            var searchable = (properties.GetValueOrDefault(PropertyPool.Custom)?.Values ?? Enumerable.Empty<Property>())
                .Select(p => (Property: p, Filter: PropertySystem.Property.GetSearchHandler(p.Type)
                    .BuildSearchFilterByKeyword(p, keyword)))
                .Where(p => p.Filter != null).ToDictionary(p => p.Property.Id, p => p);
            // No custom property can match the keyword, so the full resource scan is skipped.
            if (searchable.Count == 0) return recommendations;

            await using var resources = connection.CreateCommand();
            resources.Transaction = transaction;
            // Full scan of the generation in id order; the loop stops as soon as maxCount
            // suggestions are collected.
            resources.CommandText = "SELECT json FROM resources WHERE generation=$g ORDER BY id";
            resources.Parameters.AddWithValue("$g", generation);
            await using var rows = await resources.ExecuteReaderAsync(cancellationToken);
            while (recommendations.Count < maxCount && await rows.ReadAsync(cancellationToken))
            {
                var resource = JObject.Parse(rows.GetString(0));
                // Resource JSON uses the integer C# pool value as its properties key.
                if (resource.GetValue("properties", StringComparison.OrdinalIgnoreCase)?[((int)PropertyPool.Custom).ToString(System.Globalization.CultureInfo.InvariantCulture)]
                    is not JObject customProperties) continue;

                foreach (var property in customProperties.Properties())
                {
                    // Property entries are keyed by id text; non-numeric names and properties
                    // without a keyword filter are skipped.
                    if (!int.TryParse(property.Name, out var propertyId) || !searchable.TryGetValue(propertyId, out var search)) continue;
                    var handler = Galtevel.Modules.Property.PropertySystem.Property.GetSearchHandler(search.Property.Type);
                    var descriptor = Galtevel.Modules.Property.PropertySystem.Property.GetDescriptor(search.Property.Type);
                    // Stored values are converted to the descriptor's DB value type so IsMatch
                    // compares against the filter value with the same type.
                    var dbType = Galtevel.Modules.StandardValue.StandardValueSystem.GetHandler(descriptor.DbValueType).ExpectedType;
                    var bizHandler = Galtevel.Modules.StandardValue.StandardValueSystem.GetHandler(descriptor.BizValueType);
                    var values = (property.Value as JObject)?.GetValue("values", StringComparison.OrdinalIgnoreCase) as JArray;
                    foreach (var item in values?.OfType<JObject>() ?? [])
                    {
                        var token = item.GetValue("value", StringComparison.OrdinalIgnoreCase);
                        // Missing and JSON-null values are skipped before conversion.
                        var dbValue = token is null or { Type: JTokenType.Null } ? null : token.ToObject(dbType);
                        if (dbValue == null || !handler.IsMatch(dbValue, search.Filter!.Operation, search.Filter.DbValue)) continue;
                        // The suggestion is the display form of the business value, not the raw
                        // stored value; empty display values are dropped.
                        var displayValue = bizHandler.BuildDisplayValue(descriptor.GetBizValue(search.Property, dbValue));
                        if (!string.IsNullOrEmpty(displayValue) && seen.Add(displayValue)) recommendations.Add(displayValue);
                        // This break leaves the value loop, the one below leaves the property
                        // loop, and the while condition ends the resource scan.
                        if (recommendations.Count == maxCount) break;
                    }
                    if (recommendations.Count == maxCount) break;
                }
            }
            return recommendations;
        }
        finally
        {
            QuerySlots.Release();
        }
    }

    /// <summary>
    /// Every search result goes through the same match evaluation and is read back by
    /// ReadSearchPageAsync.
    /// </summary>
    private async Task<ReplicaSearchResult> RunAsync(
        ReplicaIdentity identity,
        Func<SqliteConnection, SqliteTransaction, string, CancellationToken, Task<ResourceSearch>> compile,
        CancellationToken ct)
        => await WithMatchesAsync(identity, compile, ReadSearchPageAsync, ct);

    /// <summary>Opens one remote snapshot and decomposes a filter tree into indexed, in-memory set algebra.</summary>
    private async Task<TResult> WithMatchesAsync<TResult>(
        ReplicaIdentity identity,
        Func<SqliteConnection, SqliteTransaction, string, CancellationToken, Task<ResourceSearch>> compile,
        Func<SqliteConnection, SqliteTransaction, string, ResourceSearch, long, CancellationToken, Task<TResult>> read,
        CancellationToken ct)
    {
        await QuerySlots.WaitAsync(ct);
        try
        {
            await using var connection = await replicaStore.OpenAsync(identity, ct);
            await using var transaction = connection.BeginTransaction(deferred: true);
            var state = await MetadataReplicaStore.RequireActiveAsync(connection, transaction, ct);
            var generation = state.ActiveGeneration;
            // Compilation runs inside the snapshot so catalog reads during compile see this
            // generation.
            var search = await compile(connection, transaction, generation, ct);
            // Device and owner scopes are not evaluated here and must be resolved to plain filters
            // by the caller.
            if (search.Owner != null || search.DeviceIds != null)
                throw new ArgumentException("Resolve device scopes before searching a metadata replica.");
            // PageSize is bounded to 1–100; together with the 8 MiB page budget this limits
            // response size.
            if (search.PageIndex < 1 || search.PageSize is < 1 or > 100)
                throw new ArgumentOutOfRangeException(nameof(search), "Replica search pages must contain 1–100 resources.");

            // Enumerating ValidateGroup throws on any unsupported filter; the distinct (pool, id)
            // pairs it yields decide which postings ReadIndicesAsync keeps.
            var required = ValidateGroup(search.Group).Select(f => (f.PropertyPool, f.PropertyId)).ToHashSet();
            // Tags are OR-ed into one mask and the SQL requires all its bits: with tag bits 1 and
            // 4 the mask is 5, a resource with tags 7 matches and one with tags 4 does not.
            var tags = 0;
            foreach (var tag in search.Tags ?? [])
            {
                if (!Enum.IsDefined(tag)) throw new ArgumentException("Unknown resource tag.");
                tags |= (int)tag;
            }
            // Building the ORDER BY text now makes an unknown sort property throw before any match
            // work.
            var order = BuildOrder(search);

            // WITHOUT ROWID with id as primary key keeps each id once; the page and count readers
            // join this table back to resources.
            await MetadataReplicaStore.ExecuteAsync(connection, transaction, "CREATE TEMP TABLE matches(id INTEGER PRIMARY KEY) WITHOUT ROWID", ct);
            var after = 0;
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO matches(id) VALUES($id)";
            insert.Parameters.AddWithValue("$id", 0);
            // With no property filters, matching needs no postings and is a single INSERT … SELECT
            // on the tag mask.
            if (required.Count == 0)
            {
                await MetadataReplicaStore.ExecuteAsync(connection, transaction,
                    "INSERT INTO matches(id) SELECT id FROM resources WHERE generation=$g AND (tags & $tags)=$tags",
                    ct, ("$g", generation), ("$tags", tags));
            }
            // Keyset paging: each pass reads ids above the last one seen, so every resource is
            // examined once and the loop ends on an empty chunk.
            while (required.Count > 0)
            {
                var ids = await ReadChunkAsync(connection, transaction, generation, after, tags, ct);
                if (ids.Count == 0) break;
                after = ids[^1];
                var indices = await ReadIndicesAsync(connection, transaction, generation, ids, required, ct);
                // A null group result means no restriction, so every id in the chunk matches.
                var matched = EvaluateGroup(search.Group, indices, [.. ids]) ?? [.. ids];
                foreach (var id in matched)
                {
                    // Cancellation is checked per inserted id, since a large chunk can insert many
                    // rows.
                    ct.ThrowIfCancellationRequested();
                    insert.Parameters["$id"].Value = id;
                    await insert.ExecuteNonQueryAsync(ct);
                }
            }
            // The reader receives the status sequence so the result can say which replica state it
            // came from.
            return await read(connection, transaction, generation, search, state.ActiveSequence, ct);
        }
        finally
        {
            QuerySlots.Release();
        }
    }

    private static async Task<ReplicaSearchResult> ReadSearchPageAsync(
        SqliteConnection connection, SqliteTransaction transaction, string generation,
        ResourceSearch search, long sequence, CancellationToken ct)
    {
        var order = BuildOrder(search);
        await using var countCommand = connection.CreateCommand();
        countCommand.Transaction = transaction;
        countCommand.CommandText = "SELECT count(*) FROM matches";
        // SQLite returns count(*) as a 64-bit integer, hence the long cast.
        var count = (long)(await countCommand.ExecuteScalarAsync(ct))!;
        await using var page = connection.CreateCommand();
        page.Transaction = transaction;
        // The ORDER BY text comes only from BuildOrder's fixed fragments, so no request text is
        // concatenated into the SQL.
        page.CommandText = "SELECT r.json FROM matches m JOIN resources r ON r.generation=$g AND r.id=m.id ORDER BY " +
                           order + " LIMIT $limit OFFSET $offset";
        page.Parameters.AddWithValue("$g", generation);
        page.Parameters.AddWithValue("$limit", search.PageSize);
        // The offset is computed in long to avoid int overflow; page 3 of size 20 gives (3 - 1) *
        // 20 = 40.
        page.Parameters.AddWithValue("$offset", (search.PageIndex - 1L) * search.PageSize);
        var result = new List<string>();
        long bytes = 0;
        await using var reader = await page.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var json = reader.GetString(0);
            bytes += Encoding.UTF8.GetByteCount(json);
            // The cumulative 8 MiB budget throws instead of returning a truncated page.
            if (bytes > 8L * 1024 * 1024) throw new ReplicaBudgetExceededException("Search page exceeds its byte budget; choose a smaller page size.");
            result.Add(json);
        }
        return new ReplicaSearchResult(result, count, search.PageIndex, search.PageSize, sequence);
    }

    private static async Task<List<int>> ReadChunkAsync(
        SqliteConnection connection, SqliteTransaction transaction, string generation,
        int afterId, int tags, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Ids are read above the previous chunk's last id, in ascending order, so callers can
        // resume from the last id returned.
        command.CommandText = "SELECT id,posting_bytes FROM resources WHERE generation=$g AND id>$after AND (tags & $tags)=$tags ORDER BY id LIMIT $limit";
        command.Parameters.AddWithValue("$g", generation);
        command.Parameters.AddWithValue("$after", afterId);
        command.Parameters.AddWithValue("$tags", tags);
        command.Parameters.AddWithValue("$limit", ResourceChunkSize);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var result = new List<int>();
        long bytes = 0;
        while (await reader.ReadAsync(ct))
        {
            var size = reader.GetInt64(1);
            if (size > PostingChunkBytes) throw new ReplicaBudgetExceededException("A resource exceeds the query posting budget.");
            // The first row is always taken; later rows stop the chunk before the total would pass
            // the budget. With sizes of 3 MiB then 2 MiB the chunk holds only the first id and the
            // next call starts after it.
            if (result.Count > 0 && bytes + size > PostingChunkBytes) break;
            result.Add(reader.GetInt32(0));
            bytes += size;
        }
        // An empty list means no resources remain above afterId for this tag mask.
        return result;
    }

    private static async Task<Dictionary<(PropertyPool Pool, int Id), PropertyIndex>> ReadIndicesAsync(
        SqliteConnection connection, SqliteTransaction transaction, string generation,
        List<int> ids, HashSet<(PropertyPool, int)> required, CancellationToken ct)
    {
        var indices = new Dictionary<(PropertyPool, int), PropertyIndex>();
        // With no property filters there is nothing to index and no postings query runs.
        if (required.Count == 0) return indices;
        var idSet = ids.ToHashSet();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Every caller passes one ascending resource page, so a postings range scan covers
        // all values needed by the property keys active in this request.
        command.CommandText = "SELECT resource_id,pool,property_id,value_key,range_type,range_value FROM postings WHERE generation=$g AND resource_id>=$first AND resource_id<=$last ORDER BY resource_id,ordinal";
        command.Parameters.AddWithValue("$g", generation);
        command.Parameters.AddWithValue("$first", ids[0]);
        command.Parameters.AddWithValue("$last", ids[^1]);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var id = reader.GetInt32(0);
            var key = ((PropertyPool)reader.GetInt32(1), reader.GetInt32(2));
            if (!idSet.Contains(id) || !required.Contains(key)) continue;
            // The index is created on the first posting for a key even when both value and range
            // are NULL, so the filter sees that key.
            if (!indices.TryGetValue(key, out var index)) indices[key] = index = new();
            if (!reader.IsDBNull(3))
            {
                var value = reader.GetString(3);
                if (!index.Values.TryGetValue(value, out var valueIds)) index.Values[value] = valueIds = [];
                valueIds.Add(id);
            }
            if (!reader.IsDBNull(4))
            {
                // Range postings become comparable keys; equal comparables share one id set in the
                // sorted list.
                var comparable = new ReplicaRangeValue(reader.GetString(4), reader.GetString(5)).ToComparable();
                if (!index.Ranges.TryGetValue(comparable, out var rangeIds))
                    index.Ranges[comparable] = rangeIds = [];
                rangeIds.Add(id);
            }
        }
        return indices;
    }

    /// <summary>Subsets are intersections; disjunction by a property can cost unbounded unions.</summary>
    private static HashSet<int>? EvaluateGroup(
        ResourceSearchFilterGroup? group,
        Dictionary<(PropertyPool, int), PropertyIndex> indices,
        HashSet<int> all)
    {
        // Null is the "no restriction" result; callers treat it as all ids of the chunk.
        if (group is not { Disabled: false }) return null;
        var sets = new List<HashSet<int>?>();
        // Disabled and invalid filters are skipped here just as ValidateGroup skips them when
        // collecting required keys.
        foreach (var filter in group.Filters?.Where(f => !f.Disabled && f.IsValid()) ?? [])
        {
            // A key with no postings in this chunk is evaluated against empty values and ranges
            // rather than skipped.
            indices.TryGetValue((filter.PropertyPool, filter.PropertyId), out var index);
            var values = index?.Values ?? [];
            List<KeyValuePair<IComparable, HashSet<int>>>? ranges = index?.Ranges.ToList() ?? [];
            // Equals with no range postings passes null ranges to the evaluator.
            if (filter.Operation == SearchOperation.Equals && ranges.Count == 0) ranges = null;
            var set = PropertySystem.Search.EvaluateOnIndex(filter, values, ranges, all);
            // A null set means the descriptor cannot answer this filter from the index, which is
            // rejected rather than ignored.
            if (set == null)
                throw new NotSupportedException(
                    $"The property descriptor cannot index {filter.Property.Type}/{filter.Operation}.");
            sets.Add(set);
        }
        foreach (var child in group.Groups?.Where(g => !g.Disabled) ?? [])
            sets.Add(EvaluateGroup(child, indices, all));
        if (sets.Count == 0) return null; // A container without usable criteria is a no-op filter.
        if (group.Combinator == SearchCombinator.Or)
        {
            // One unrestricted member makes an OR group unrestricted.
            if (sets.Any(set => set == null)) return null;
            var union = new HashSet<int>();
            foreach (var set in sets) union.UnionWith(set!);
            return union;
        }
        // AND ignores unrestricted members and intersects smallest first: with sets of 3, 50 and
        // 10 ids it starts from the 3-id set.
        var intersections = sets.Where(set => set != null).OrderBy(set => set!.Count).ToArray();
        if (intersections.Length == 0) return null;
        // The smallest set is copied so IntersectWith never modifies a set returned by a filter or
        // child group.
        var result = new HashSet<int>(intersections[0]!);
        foreach (var set in intersections.Skip(1)) result.IntersectWith(set!);
        return result;
    }

    /// <summary>
    /// Per-chunk posting index for one (pool, property) key: Values maps value keys to resource
    /// ids, Ranges maps sorted comparable range values to resource ids.
    /// </summary>
    private sealed class PropertyIndex
    {
        public Dictionary<string, HashSet<int>> Values { get; } = [];

        public SortedList<IComparable, HashSet<int>> Ranges { get; } = [];
    }

    /// <summary>
    /// Recursively converts a stored DB filter group to the input model so stored searches go
    /// through CompileAsync; each filter's Value becomes DbValue and a null group stays null.
    /// </summary>
    internal static Galtevel.Service.Models.Input.ResourceSearchFilterGroupInputModel? ToInputModel(Galtevel.Modules.Search.Models.Db.ResourceSearchFilterGroupDbModel? g)
        => g == null ? null : new()
        {
            Disabled = g.Disabled,
            Combinator = g.Combinator,
            Groups = g.Groups?.Select(child => ToInputModel(child)!).ToList(),
            Filters = g.Filters?.Select(f => new Galtevel.Service.Models.Input.ResourceSearchFilterInputModel
            {
                PropertyPool = f.PropertyPool,
                PropertyId = f.PropertyId,
                Operation = f.Operation,
                DbValue = f.Value,
                Disabled = f.Disabled
            }).ToList()
        };

    /// <summary>
    /// A lazy iterator: nothing is checked until it is enumerated, which ToHashSet forces in both
    /// callers.
    /// </summary>
    private static IEnumerable<ResourceSearchFilter> ValidateGroup(ResourceSearchFilterGroup? group, int depth = 0)
    {
        if (group == null || group.Disabled)
            yield break;
        // The root is depth 0, so 33 nested levels pass and the 34th throws.
        if (depth > 32) throw new ArgumentException("Search groups are nested too deeply.");
        if (!Enum.IsDefined(group.Combinator)) throw new ArgumentException("Unknown search combinator.");
        foreach (var filter in group.Filters?.Where(f => !f.Disabled) ?? [])
        {
            if (filter.Owner != null)
                throw new ArgumentException("Resolve filter owners before searching a metadata replica.");
            // Rejects undefined enums, filters without a property, descriptors that are not
            // IPropertyIndexSearcher, and operations the property's search handler does not list.
            if (!Enum.IsDefined(filter.PropertyPool) || !Enum.IsDefined(filter.Operation) ||
                filter.Property == null || PropertySystem.Property.TryGetDescriptor(filter.Property.Type) is not
                    IPropertyIndexSearcher || PropertySystem.Property.TryGetSearchHandler(filter.Property.Type)
                    ?.SearchOperations.ContainsKey(filter.Operation) != true)
                throw new NotSupportedException("Unknown property or unsupported search operation in replica search.");
            // Filters failing IsValid are checked but not yielded, so they add no required keys.
            if (filter.IsValid()) yield return filter;
        }
        // Disabled child groups end at the top of the recursive call and yield nothing.
        foreach (var child in group.Groups ?? [])
            foreach (var filter in ValidateGroup(child, depth + 1)) yield return filter;
    }

    private static string BuildOrder(ResourceSearch search)
    {
        // Without explicit orders, pinned resources come first, then newest id first.
        if (search.Orders is not { Length: > 0 })
            return $"(r.tags & {(int)ResourceTag.Pinned}) DESC,r.id DESC";
        var parts = new List<string>();
        foreach (var order in search.Orders)
        {
            // Null/blank filenames must move as a group, never inside the descending order.
            var direction = order.Asc ? " ASC" : " DESC";
            switch (order.Property)
            {
                case ResourceSearchSortableProperty.CreateTime: parts.Add("r.created" + direction); break;
                case ResourceSearchSortableProperty.FileCreateTime:
                    // The boolean sort key is 0 for rows with a path and 1 without, and it is
                    // always ascending, so rows without a path follow all others in either
                    // direction.
                    parts.Add("(r.path IS NULL OR r.path='') ASC"); parts.Add("r.file_created" + direction); break;
                case ResourceSearchSortableProperty.FileModifyTime:
                    parts.Add("(r.path IS NULL OR r.path='') ASC"); parts.Add("r.file_modified" + direction); break;
                case ResourceSearchSortableProperty.Filename:
                    parts.Add("(r.file_name IS NULL OR r.file_name='') ASC");
                    // SQLite fails the statement if the connection has no collation named
                    // replica_filename.
                    parts.Add("r.file_name COLLATE replica_filename" + direction); break;
                case ResourceSearchSortableProperty.PlayedAt: parts.Add("r.played" + direction); break;
                case ResourceSearchSortableProperty.LikeCount:
                    // A missing likeCount in the resource JSON sorts as 0.
                    parts.Add("coalesce(json_extract(r.json,'$.likeCount'),0)" + direction); break;
                case ResourceSearchSortableProperty.Rating:
                    // Rating sorts the health column, nulls last in both directions, using the
                    // replica_decimal collation.
                    parts.Add("(r.health IS NULL) ASC"); parts.Add("r.health COLLATE replica_decimal" + direction); break;
                default: throw new ArgumentException("Unknown resource sort order.");
            }
        }
        parts.Add("r.id DESC"); // Total stable tie-breaker for every non-tag request.
        return string.Join(',', parts);
    }

    private static async Task<ResourceSearch> CompileAsync(
        Galtevel.Service.Models.Input.ResourceSearchInputModel input, SqliteConnection connection,
        SqliteTransaction transaction, string generation, CancellationToken ct)
    {
        // Device scopes must already be resolved; the same check repeats in WithMatchesAsync.
        if (input.Owner != null || input.DeviceIds != null)
            throw new ArgumentException("Resolve search device scopes first.");
        // Only property keys reachable by this request are loaded.
        var properties = await ReadPropertiesAsync(connection, transaction, generation, ct,
            string.IsNullOrEmpty(input.Keyword) ? RequiredPropertyKeys(input.Group).ToHashSet() : null);
        // Rejects filters whose pool and id are missing from the loaded catalog before they are
        // converted to domain filters.
        ValidateInput(input.Group, properties);
        var search = new ResourceSearch
        {
            Group = input.Group?.ToDomainModel(properties, input.ListSessionId),
            Orders = input.Orders,
            PageIndex = input.Page > 0 ? input.Page : 1,
            PageSize = input.PageSize > 0 ? input.PageSize : 20,
            Tags = input.Tags
        };
        if (!string.IsNullOrEmpty(input.Keyword))
        {
            // The filename property comes from the replica catalog when present, otherwise from
            // the builtin definitions.
            var keywordProperty = properties.GetValueOrDefault(PropertyPool.Internal)?.GetValueOrDefault((int)ResourceProperty.FileName)
                ?? PropertySystem.Builtin.TryGet(ResourceProperty.FileName)
                ?? throw new NotSupportedException("Filename search is unavailable.");
            // Keep every sibling of the original root intact; AND keyword with a null/enabled root.
            var keywordGroup = new ResourceSearchFilterGroup
            {
                Combinator = SearchCombinator.Or,
                Filters =
                [
                    new()
                    {
                        Property = keywordProperty,
                        PropertyPool = keywordProperty.Pool,
                        PropertyId = keywordProperty.Id,
                        Operation = SearchOperation.Contains,
                        DbValue = input.Keyword
                    }
                ]
            };
            // Each custom property that can build a keyword filter adds another OR branch next to
            // the filename Contains filter.
            foreach (var property in properties!.GetValueOrDefault(PropertyPool.Custom)?.Values ?? Enumerable.Empty<Property>())
            {
                var handler = PropertySystem.Property.TryGetSearchHandler(property.Type);
                var keywordFilter = handler?.BuildSearchFilterByKeyword(property, input.Keyword);
                if (keywordFilter != null) keywordGroup.Filters.Add(keywordFilter);
            }
            search.Group = search.Group == null
                ? keywordGroup
                : new() { Combinator = SearchCombinator.And, Groups = [search.Group, keywordGroup] };
        }
        return search;
    }

    private static async Task<Dictionary<PropertyPool, Dictionary<int, Property>>> ReadPropertiesAsync(
        SqliteConnection connection, SqliteTransaction transaction, string generation,
        CancellationToken ct, HashSet<string>? requiredKeys = null)
    {
        var properties = new Dictionary<PropertyPool, Dictionary<int, Property>>();
        // An empty required set returns an empty catalog without any query.
        if (requiredKeys?.Count == 0) return properties;
        // Point lookups per key; keys absent from the catalog are skipped, and ValidateInput then
        // rejects filters that use them.
        if (requiredKeys != null)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT json FROM catalog WHERE generation=$g AND kind='properties' AND key=$key";
            command.Parameters.AddWithValue("$g", generation);
            command.Parameters.AddWithValue("$key", "");
            long propertyBytes = 0;
            foreach (var propertyKey in requiredKeys)
            {
                command.Parameters["$key"].Value = propertyKey;
                if (await command.ExecuteScalarAsync(ct) is not string json) continue;
                // The 8 MiB budget covers all fetched definitions together, not each one.
                propertyBytes += Encoding.UTF8.GetByteCount(json);
                if (propertyBytes > 8L * 1024 * 1024)
                    throw new ReplicaBudgetExceededException("Property definitions exceed the query catalog budget.");
                var property = ParseProperty(json);
                if (!properties.TryGetValue(property.Pool, out var byPropertyId))
                    properties[property.Pool] = byPropertyId = [];
                // A later definition with the same pool and id replaces an earlier one.
                byPropertyId[property.Id] = property;
            }
            return properties;
        }
        string? after = null;
        long bytes = 0;
        while (true)
        {
            // The whole property catalog is read 100 entries at a time, resuming after the last
            // key seen.
            var page = await MetadataReplicaStore.ReadCatalogPageAsync(connection, transaction, generation,
                "properties", after,
                100,
                ct);
            if (page.Count == 0) break;
            foreach (var item in page)
            {
                // The existing 8 MiB response cap applies to the entire logical catalog.
                bytes += Encoding.UTF8.GetByteCount(item.Json);
                if (bytes > 8L * 1024 * 1024)
                    throw new ReplicaBudgetExceededException("Property definitions exceed the query catalog budget.");
                var property = ParseProperty(item.Json);
                if (!properties.TryGetValue(property.Pool, out var byPropertyId))
                    properties[property.Pool] = byPropertyId = [];
                byPropertyId[property.Id] = property;
            }
            // The next page starts after this page's last key; an empty page ends the loop.
            after = page[^1].Key;
        }
        return properties;
    }

    /// <summary>
    /// Produces catalog keys in the same "pool:id" form used by the catalog lookups, only for
    /// enabled filters that have both pool and id.
    /// </summary>
    private static IEnumerable<string> RequiredPropertyKeys(
        Galtevel.Service.Models.Input.ResourceSearchFilterGroupInputModel? group, int depth = 0)
    {
        if (group == null || group.Disabled) yield break;
        if (depth > 32) throw new ArgumentException("Search groups are nested too deeply.");
        foreach (var f in group.Filters?.Where(f => !f.Disabled && f.PropertyPool.HasValue && f.PropertyId.HasValue) ?? [])
            yield return $"{(int)f.PropertyPool.Value}:{f.PropertyId}";
        foreach (var child in group.Groups ?? [])
            foreach (var key in RequiredPropertyKeys(child, depth + 1)) yield return key;
    }

    private static Property ParseProperty(string json)
    {
        // Pool, id and type are required fields of a definition, while name and options are
        // optional.
        var root = JObject.Parse(json);
        var pool = root.GetValue("pool", StringComparison.OrdinalIgnoreCase)!.ToObject<PropertyPool>();
        var id = root.GetValue("id", StringComparison.OrdinalIgnoreCase)!.ToObject<int>();
        var type = root.GetValue("type", StringComparison.OrdinalIgnoreCase)!.ToObject<PropertyType>();
        // A type with no registered descriptor cannot be searched and throws.
        var descriptor = PropertySystem.Property.TryGetDescriptor(type) ??
                         throw new NotSupportedException("Unknown replica property type.");
        var optionsToken = root.GetValue("options", StringComparison.OrdinalIgnoreCase);

        object? options = null;
        // Options are deserialized only when the descriptor declares an options type and the JSON
        // holds a non-null value.
        if (descriptor.OptionsType is { } optionsType && optionsToken is
            {
                Type: not JTokenType.Null
            })
            options = optionsToken.ToObject(optionsType);
        return new Property(pool, id, type, root.GetValue("name", StringComparison.OrdinalIgnoreCase)?.ToObject<string>(),
            options, int.MaxValue);
    }

    private static void ValidateInput(
        Galtevel.Service.Models.Input.ResourceSearchFilterGroupInputModel? group,
        Dictionary<PropertyPool, Dictionary<int, Property>>? properties, int depth = 0)
    {
        // Disabled groups are skipped whole, including their children.
        if (group == null || group.Disabled) return;
        if (depth > 32 || !Enum.IsDefined(group.Combinator)) throw new ArgumentException("Invalid search group.");
        foreach (var filter in group.Filters?.Where(f => !f.Disabled) ?? [])
        {
            if (filter.Owner != null)
                throw new ArgumentException("Resolve filter device scopes first.");
            // Filters missing pool, id or operation are not checked here.
            if (filter.PropertyPool.HasValue && filter.PropertyId.HasValue && filter.Operation.HasValue)
            {
                var property = properties!.GetValueOrDefault(filter.PropertyPool.Value)?
                    .GetValueOrDefault(filter.PropertyId.Value);
                // The property must exist in the loaded catalog and its search handler must list
                // the operation.
                if (property == null || PropertySystem.Property.TryGetSearchHandler(property.Type)
                        ?.SearchOperations.ContainsKey(filter.Operation.Value) != true)
                    throw new NotSupportedException("The replica has no definition for the requested property or operation.");
            }
        }
        foreach (var child in group.Groups ?? []) ValidateInput(child, properties, depth + 1);
    }
    /// <summary>Internal scan produced while holding one committed replica snapshot.</summary>
    public async Task<ReplicaRuleScan> ScanRuleIdsAsync(ReplicaIdentity identity, string searchJson,
        string? expectedGeneration, int afterId, int? upperId, CancellationToken ct)
    {
        // Each call examines at most one chunk; callers resume with the returned last id.
        await QuerySlots.WaitAsync(ct);
        try
        {
            await using var connection = await replicaStore.OpenAsync(identity, ct);
            await using var transaction = connection.BeginTransaction(deferred: true);
            ReplicaStatus state = await MetadataReplicaStore.RequireActiveAsync(connection, transaction, ct);
            var generation = state.ActiveGeneration;
            // A checkpoint taken on another generation cannot be resumed, so a mismatch throws
            // ReplicaCheckpointConflictException.
            if (expectedGeneration != null && expectedGeneration != generation)
                throw new ReplicaCheckpointConflictException();
            await using var max = connection.CreateCommand();
            max.Transaction = transaction;
            max.CommandText = "SELECT coalesce(max(id),0) FROM resources WHERE generation=$g";
            max.Parameters.AddWithValue("$g", generation);
            // Without a given upper bound, the current maximum id becomes the checkpoint; an empty
            // generation gives 0, and the checked cast throws above int.MaxValue.
            var upper = upperId ?? checked((int)(long)(await max.ExecuteScalarAsync(ct))!);
            // A null search JSON is read as "{}", and a null deserialization result falls back to
            // an empty search model.
            var model = Newtonsoft.Json.JsonConvert.DeserializeObject<
                Galtevel.Modules.Search.Models.Db.ResourceSearchDbModel>(searchJson ?? "{}")
                ?? new Galtevel.Modules.Search.Models.Db.ResourceSearchDbModel();
            // Use the same strict compiler as interactive remote search; stored JSON never
            // bypasses disabled values, allow-listed properties, or query-catalog budgets.
            var search = await CompileAsync(new Galtevel.Service.Models.Input.ResourceSearchInputModel
            {
                Owner = model.Owner,
                DeviceIds = model.DeviceIds,
                Group = ToInputModel(model.Group),
                Keyword = model.Keyword,
                Tags = model.Tags,
                Page = 1,
                PageSize = 100
            }, connection, transaction, generation, ct);
            // Same required-key and tag-mask steps as WithMatchesAsync, without the temporary
            // matches table.
            var required = ValidateGroup(search.Group).Select(f => (f.PropertyPool, f.PropertyId)).ToHashSet();
            var tags = 0;
            foreach (var tag in search.Tags ?? [])
            {
                if (!Enum.IsDefined(tag)) throw new ArgumentException("Unknown resource tag.");
                tags |= (int)tag;
            }
            // Reads one posting-bounded chunk above afterId with the search's tag mask.
            var candidateIds = await ReadChunkAsync(connection, transaction, generation, afterId, tags, ct);
            // Replacement ids above this checkpoint stay "unexamined" without being mistaken
            // for a matching/non-matching result with equal count and last id.
            var candidates = candidateIds.Where(id => id <= upper).ToList();
            // No candidates at or below the upper bound ends the scan: upper is returned as both
            // checkpoint and last examined id, with no matches and the done flag set.
            if (candidates.Count == 0) return new(generation, upper, upper, [], true);
            var indices = await ReadIndicesAsync(connection, transaction, generation, candidates, required, ct);
            var matched = EvaluateGroup(search.Group, indices, [.. candidates])
                ?? [.. candidates];
            // Returns the generation, upper bound, last examined id, matching ids in ascending
            // order, and whether the scan reached the bound. With afterId 0, upper 300 and ids
            // 1–256, the last id is 256, not done, and the next call starts after 256.
            return new(generation, upper, candidates[^1], [.. candidates.Where(matched.Contains)],
                candidates[^1] >= upper);
        }
        finally
        {
            QuerySlots.Release();
        }
    }
}
