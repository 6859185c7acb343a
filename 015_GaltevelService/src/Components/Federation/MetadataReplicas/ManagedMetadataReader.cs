/*
 * Serves a fixed set of federated library read operations from a local metadata replica, answering
 * with JSON bodies shaped as code/data envelopes. TryReadAsync returns null for operations it does
 * not handle. Otherwise it requests a refresh, resolves the replica owner for the server id and
 * library epoch, and dispatches by operation name to summary reads, catalog reads, per-resource
 * row lookups, search-handler queries or resource search. Resource reads capture the active
 * generation first and overlay property display names from it, retrying on checkpoint conflicts.
 * Replica readiness, budget and unsupported-query exceptions become FederationAccessException with
 * HTTP status codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Models.Configs;
using Galtevel.Modules.Federation.Security;
using Galtevel.Modules.Property.Abstractions.Components;
using Galtevel.Modules.Property.Extensions;
using Galtevel.Modules.RemoteAccess.Abstractions.Models;
using Galtevel.Service.Models.Input;
using Bootstrap.Components.Configuration.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

public sealed class ManagedMetadataReader
{
    /// <summary>
    /// Ordinal comparison means operation names must match case exactly. Anything
    /// MetadataReplicaSummaries.Supports is also accepted, so this set is not the only gate.
    /// </summary>
    public static readonly HashSet<string> Operations = new(StringComparer.Ordinal)
    {
        "resourceSearch", "resourceGet", "properties", "customProperties",
        "getCustomPropertyByKeys", "libraries", "getAllCollections", "extensionGroups",
        "resourceMappings", "getCollectionIdsByResourceIds", "getResourceSourceLinks",
        "resourceScopePreferencesGet", "getSearchOperationsForProperty",
        "getSearchOperationsByPropertyType", "getFilterValueProperty",
        "resourceDisplayOptions", "propertyValueResourceCounts",
        "getResourceSearchKeywordRecommendation"
    };

    private MetadataReplicaCoordinator _coordinator;
    private MetadataReplicaStore _store;
    private MetadataReplicaQuery _query;
    private IBOptionsManager<UIOptions> _uiOptions;

    public ManagedMetadataReader(MetadataReplicaCoordinator coordinator,
        MetadataReplicaStore store, MetadataReplicaQuery query, IBOptionsManager<UIOptions> uiOptions)
    {
        _coordinator = coordinator;
        _store = store;
        _query = query;
        _uiOptions = uiOptions;
    }

    public async Task<ManagedServerResponse?> TryReadAsync(string serverId,
        ManagedLibraryRequest request, System.Threading.CancellationToken ct)
    {
        // Returning null rather than throwing tells the caller this reader does not serve the
        // operation.
        if (!Operations.Contains(request.Operation) &&
            !MetadataReplicaSummaries.Supports(request.Operation)) return null;

        // The refresh is requested before the owner is resolved, and both calls use the same
        // server id and library epoch.
        await _coordinator.EnsureFreshAsync(serverId, request.LibraryEpoch, ct);
        var owner = await _coordinator.RequireAsync(serverId, request.LibraryEpoch, ct);
        try
        {
            // Summary operations are checked first, so a name that summaries support takes this
            // path even if it is also listed in Operations.
            if (MetadataReplicaSummaries.Supports(request.Operation))
                return Json(await MetadataReplicaSummaries.ReadAsync(_store, owner, request, ct));
            // Requires both a "pool" query value and an Id. A missing pool throws
            // ArgumentException from Value, and a null Id throws on .Value.
            if (request.Operation == "propertyValueResourceCounts")
                return Json(new
                {
                    code = 0,
                    data = new
                    {
                        permanentPropertyValueResourceCounts = true,
                        temporaryPropertyValueResourceCounts = await _query.PropertyValueResourceCountsAsync(
                            owner, (PropertyPool)int.Parse(Value(request, "pool")), request.Id!.Value,
                            request.Body.ToObject<ResourceSearchInputModel>()!, ct)
                    }
                });
            // Falls back to an empty keyword and 10 results when the query values are absent. A
            // non-numeric maxCount makes int.Parse throw.
            if (request.Operation == "getResourceSearchKeywordRecommendation")
                return Json(new
                {
                    code = 0,
                    data = await _query.KeywordRecommendationsAsync(owner,
                        Value(request, "keyword", ""), int.Parse(Value(request, "maxCount", "10")), ct)
                });
            if (request.Operation == "resourceDisplayOptions")
            {
                // Single() requires exactly one resourceOptions catalog row. Zero or several rows
                // throw InvalidOperationException, which the catches below do not translate.
                var resource = (await CatalogAsync(owner, "resourceOptions", ct)).Single();
                return Json(new
                {
                    code = 0,
                    data = new { resourceOptions = _uiOptions.Value.Resource, scopePriority = resource["propertyValueScopePriority"] }
                });
            }

            if (request.Operation is "resourceSearch" or "resourceGet")
                return await ReadResourcesAsync(owner, request, ct);

            // Maps operation names to replica catalog kinds. Both custom property operations read
            // the same catalog and differ only in the id filter below.
            string? kind = request.Operation switch
            {
                "properties" => "properties",
                "customProperties" or "getCustomPropertyByKeys" => "customProperties",
                "libraries" => "mediaLibraries",
                "getAllCollections" => "collections",
                "extensionGroups" => "extensionGroups",
                _ => null
            };
            if (kind != null)
            {
                var values = await CatalogAsync(owner, kind, ct);
                if (request.Operation == "properties")
                {
                    // The pool is a bit mask defaulting to 7, and a row is kept when its pool
                    // shares a bit with the mask. For example, mask 2 keeps pool 2 but drops pools
                    // 1 and 4. A row without a pool yields null & mask, which falls back to 0, so
                    // it is dropped.
                    var poolMask = int.Parse(Value(request, "pool", "7"));
                    values = values.Where(p => (poolMask & (int?)p["pool"] ?? 0) != 0).ToArray();
                }
                // The int cast requires every catalog row to carry an id.
                if (request.Operation == "getCustomPropertyByKeys")
                    values = values.Where(p => request.Ids.Contains((int)p["id"]!)).ToArray();
                return Json(new { code = 0, data = values });
            }

            if (request.Operation is "getSearchOperationsForProperty" or "getSearchOperationsByPropertyType" or "getFilterValueProperty")
            {
                // The by-type lookup loads no property and takes its type from the propertyType
                // query value. The other two operations load the property from the catalog and use
                // its type.
                var property = request.Operation == "getSearchOperationsByPropertyType" ? null :
                    await PropertyAsync(owner, (PropertyPool)int.Parse(Value(request, "propertyPool")),
                        int.Parse(Value(request, "propertyId")), ct);
                var type = property?.Type ?? (PropertyType)int.Parse(Value(request, "propertyType"));
                var handler = Galtevel.Modules.Property.PropertySystem.Property.TryGetSearchHandler(type);
                // Both listing operations return only the handler's operation keys, with null data
                // when no handler exists for the type.
                if (request.Operation != "getFilterValueProperty")
                    return Json(new { code = 0, data = handler?.SearchOperations.Keys });
                var operation = (SearchOperation)int.Parse(Value(request, "operation"));
                if (handler is null || !handler.SearchOperations.TryGetValue(operation, out var options))
                    throw new FederationAccessException("InvalidSearchOperation", 400,
                        "This property does not support the requested operation.");
                // property is non-null here because getFilterValueProperty always loads it. The
                // optional converter may replace it before it becomes a view model.
                return Json(new { code = 0, data = (options.ConvertProperty?.Invoke(property!) ?? property!).ToViewModel() });
            }

            // resourceMappings reads an int array from the body, getCollectionIdsByResourceIds
            // uses request.Ids, and the remaining operations use the single Id.
            var ids = request.Operation == "resourceMappings" ? request.Body.ToObject<int[]>()! :
                request.Operation == "getCollectionIdsByResourceIds" ? request.Ids :
                new[] { request.Id!.Value };
            var rows = (await _store.GetByIdsAsync(owner, ids, ct)).Select(JObject.Parse).ToArray();
            if (request.Operation is "resourceMappings" or "getCollectionIdsByResourceIds")
            {
                // Each row maps its id to the ids inside its mediaLibraries or collections array,
                // and a missing array gives an empty list. For example, {id:5,
                // collections:[{id:2},{id:9}]} becomes 5 → [2,9]. Duplicate row ids make
                // ToDictionary throw.
                var key = request.Operation == "resourceMappings" ? "mediaLibraries" : "collections";
                return Json(new
                {
                    code = 0,
                    data = rows.ToDictionary(r => (int)r["id"]!,
                        r => ((r[key] as JArray) ?? new JArray()).Select(v => (int)v["id"]!).ToArray())
                });
            }
            // Only the first row is used, and with no rows data is null. getResourceSourceLinks
            // reads sourceLinks, and resourceScopePreferencesGet reads scopePreferences.
            var single = rows.FirstOrDefault();
            return Json(new { code = 0,
                data = single?[request.Operation == "getResourceSourceLinks" ? "sourceLinks" : "scopePreferences"] });
        }
        catch (ReplicaNotReadyException)
        {
            throw new FederationAccessException("MetadataSyncPending", 503,
                "The library metadata is being prepared. Search will be available when the first sync finishes.");
        }
        catch (ReplicaBudgetExceededException ex)
        {
            // This includes the property section limit enforced in OverlayPropertyDisplayAsync,
            // since resource reads run inside this try.
            throw new FederationAccessException("MetadataQueryTooLarge", 413, ex.Message);
        }
        catch (NotSupportedException ex)
        {
            // Includes the unknown property type raised by PropertyAsync.
            throw new FederationAccessException("MetadataQueryUnsupported", 422, ex.Message);
        }
    }

    /// <summary>
    /// Builds a Property from the properties catalog row matching both pool and id, and throws 409
    /// when none matches. Options are deserialized only when the descriptor declares an options
    /// type and the row's options are present and not null.
    /// </summary>
    private async Task<Property> PropertyAsync(ReplicaIdentity owner, PropertyPool pool, int id, System.Threading.CancellationToken ct)
    {
        var catalog = await CatalogAsync(owner, "properties", ct);
        // SingleOrDefault also throws if the catalog holds two rows with the same pool and id.
        var row = catalog.SingleOrDefault(p => (int?)p["pool"] == (int)pool && (int?)p["id"] == id)
            ?? throw new FederationAccessException("MetadataPropertyMissing", 409,
                "Refresh the property definition before using this filter.");
        var type = row["type"]!.ToObject<PropertyType>();
        var descriptor = Galtevel.Modules.Property.PropertySystem.Property.TryGetDescriptor(type) ?? throw new NotSupportedException("Unknown property type.");
        var model = new Property(pool, id, type, (string)row["name"]!, descriptor.OptionsType is null ||
            row["options"]?.Type is null or JTokenType.Null ? null : row["options"]!.ToObject(descriptor.OptionsType), int.MaxValue);
        return model;
    }

    /// <summary>
    /// Loads and parses every row of the kind, even when callers filter afterwards.
    /// </summary>
    private async Task<JObject[]> CatalogAsync(ReplicaIdentity owner, string kind, System.Threading.CancellationToken ct)
        => (await _store.ReadCatalogAllAsync(owner, kind, ct)).Select(row => JObject.Parse(row.Json)).ToArray();

    private async Task<ManagedServerResponse> ReadResourcesAsync(ReplicaIdentity owner,
        ManagedLibraryRequest request, System.Threading.CancellationToken ct)
    {
        // Each of up to three attempts captures the active generation before querying, so the
        // overlay reads display data for that attempt's generation.
        for (var attempt = 0; attempt < 3; attempt++)
        {
        var generation = await _store.ReadActiveGenerationAsync(owner, ct);
        ReplicaSearchResult? result = null;
        JObject[] resources;
        if (request.Operation == "resourceSearch")
        {
            var search = request.Body?.ToObject<ResourceSearchInputModel>() ??
                         throw new ArgumentException("A search is required.");
            search.StandardPageable();
            result = await _query.SearchAsync(owner, search, ct);
            resources = result.ResourceJson.Select(JObject.Parse).ToArray();
        }
        else
        {
            // Null Ids become an empty lookup. Each row's Revision is copied into the resource as
            // metadataRevision.
            resources = (await _store.GetRowsByIdsAsync(owner, request.Ids ?? Array.Empty<int>(), ct))
                .Select(row =>
                {
                    var value = JObject.Parse(row.ResourceJson);
                    value["metadataRevision"] = row.Revision;
                    return value;
                }).ToArray();
        }
        try
        {
            await OverlayPropertyDisplayAsync(owner, generation, resources, ct);
            // Search responses nest the rows with paging data and the replica sequence, while
            // resourceGet returns the array directly.
            return result is null ? Json(new { code = 0, data = resources }) : Json(new
            {
                code = 0,
                data = new
                {
                    data = resources,
                    totalCount = result.TotalCount,
                    pageIndex = result.Page,
                    pageSize = result.PageSize,
                    replicaSequence = result.Sequence
                }
            });
        }
        catch (ReplicaCheckpointConflictException)
        {
            // Only conflicts raised by the overlay are retried, because the search and row reads
            // sit outside this try.
            continue;
        }
        }
        // Reached after three consecutive conflicts.
        throw new FederationAccessException("MetadataSyncPending", 503,
            "The library metadata changed while reading. Retry after the current sync finishes.");
    }

    /// <summary>
    /// Walks every resource and its parent chain with a stack, collecting property sections keyed
    /// as pool section name and property name. For example, section "1" and property "12" give key
    /// "1:12". Display data is fetched once for the distinct keys. Name and order are overwritten
    /// only where the stored type equals the section's type, so mismatched definitions keep their
    /// values.
    /// </summary>
    private async Task OverlayPropertyDisplayAsync(ReplicaIdentity owner,
        string generation, JObject[] resources, System.Threading.CancellationToken ct)
    {
        var fields = new List<(string Key, JObject Field)>();
        var pending = new Stack<JObject>(resources);
        while (pending.TryPop(out var node))
        {
            if (node["parent"] is JObject parent) pending.Push(parent);
            if (node["properties"] is JObject pools)
                foreach (var poolSection in pools.Properties())
                {
                    if (poolSection.Value is not JObject pool) continue;
                    foreach (var value in pool.Properties())
                        if (value.Value is JObject section)
                        {
                            // Caps collected sections at 131,072 to bound the display lookup.
                            if (fields.Count >= 131_072)
                                throw new ReplicaBudgetExceededException("Resource property definitions exceed the query budget.");
                            fields.Add(($"{poolSection.Name}:{value.Name}", section));
                        }
                }
        }
        var displays = await _store.ReadPropertyDisplayAsync(owner, generation,
            fields.Select(f => f.Key).Distinct().ToArray(), ct);
        foreach (var item in fields)
            if (displays.TryGetValue(item.Key, out var display)
                && (int?)item.Field["type"] == display.Type)
            {
                item.Field["name"] = display.Name;
                item.Field["order"] = display.Order;
            }
    }

    /// <summary>
    /// Several values for one key make SingleOrDefault throw. An absent key uses the fallback, and
    /// without a fallback it throws ArgumentException.
    /// </summary>
    private static string Value(ManagedLibraryRequest request, string key, string? fallback = null)
        => request.Query?.GetValueOrDefault(key)?.SingleOrDefault() ?? fallback ??
           throw new ArgumentException("Missing " + key);

    /// <summary>
    /// Every result is a 200 JSON response, and failures surface as exceptions instead.
    /// </summary>
    private static ManagedServerResponse Json(object value)
        => new(200, "application/json", JsonConvert.SerializeObject(value));
}
