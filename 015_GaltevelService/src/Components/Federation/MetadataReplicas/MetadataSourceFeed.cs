using System.Text;
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Federation.Identity;
using Galtevel.Modules.Federation.Models.Db;
using Galtevel.RenviRix.Business;
using Galtevel.RenviRix.Business.Services;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using PropertySystem = Galtevel.Modules.Property.PropertySystem;
using ResourceProperty = Galtevel.RenviRix.Models.Constants.ResourceProperty;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

/// <summary>
/// Serves this library's resource metadata to a replica: the head, then pages of the resources
/// changed (or deleted) after the last revision the caller holds, in revision order, each with its
/// search postings, and the catalog with a replica's first page.
/// </summary>
public sealed class MetadataSourceFeed(GaltevelDbContext db, INodeIdentityProvider identities, MetadataSourceJournalGate journal)
{
    public const int MaximumPageSize = 500;
    public const int MaximumPageBytes = 4 * 1024 * 1024;

    private static readonly JsonSerializerSettings ResourceJson = new()
        { ContractResolver = new CamelCasePropertyNamesContractResolver() };

    /// <summary>
    /// The catalog below is fixed in this program: raise its revision when what it holds changes,
    /// so each replica takes it, and the postings of its properties, again.
    /// </summary>
    private const long CatalogRevision = 1;

    /// <summary>The built-in properties this library's resources can be searched by.</summary>
    public static readonly Property[] Properties =
        [.. Enum.GetValues<ResourceProperty>().Select(PropertySystem.Builtin.TryGet).OfType<Property>()];

    /// <summary>
    /// The resource options with the property value scope priority (this program keeps none), and
    /// the built-in properties; this library has no custom properties, media libraries, collections
    /// or extension groups.
    /// </summary>
    private static readonly ReplicaCatalog[] Catalog =
    [
        new("resourceOptions", "resource", JsonConvert.SerializeObject(new { propertyValueScopePriority = Array.Empty<int>() })),
        .. Properties.Select(p => new ReplicaCatalog("properties", $"{(int)p.Pool}:{p.Id}", JsonConvert.SerializeObject(p, ResourceJson)))
    ];

    public async Task<MetadataSourceManifest> ManifestAsync(CancellationToken ct)
    {
        var identity = await identities.GetAsync(ct);
        var head = await HeadAsync(ct);
        return new MetadataSourceManifest(new ReplicaIdentity(identity.NodeId, identity.LibraryEpoch),
            new ReplicaCheckpoint(head.Generation, head.Revision, null, true, head.CatalogRevision), identity.Name);
    }

    public async Task<ReplicaBatch> PageAsync(MetadataPageRequest request, CancellationToken ct)
    {
        var head = await HeadAsync(ct);
        // A caller without this generation's data, or with another catalog, starts over from the
        // first revision.
        var expected = request.Checkpoint.Generation == head.Generation &&
                       request.Checkpoint.CatalogRevision == head.CatalogRevision ? request.Checkpoint : null;
        var after = expected?.Sequence ?? 0;
        var size = Math.Clamp(request.PageSize, 1, MaximumPageSize);
        var changes = await db.MetadataSourceChanges.AsNoTracking().Where(c => c.Revision > after)
            .OrderBy(c => c.Revision).Take(size + 1)
            .Select(c => new MetadataSourceChange(c.ResourceId, c.Revision, null)).ToListAsync(ct);
        var ids = changes.Take(size).Select(c => c.ResourceId).ToArray();
        var resources = await db.Resources.AsNoTracking().Where(r => ids.Contains(r.Id)).ToDictionaryAsync(r => r.Id, ct);

        var upserts = new List<ReplicaResource>();
        var deletes = new List<int>();
        var taken = 0;
        long bytes = 0;
        foreach (var change in changes.Take(size))
        {
            if (resources.GetValueOrDefault(change.ResourceId)?.ToDomainModel() is { } resource)
            {
                var json = JsonConvert.SerializeObject(resource, ResourceJson);
                var length = Encoding.UTF8.GetByteCount(json);
                if (length > MaximumPageBytes)
                    throw new ReplicaBudgetExceededException($"Resource {resource.Id} exceeds the metadata page budget.");
                // A page stops before the resource that would take it over its byte budget.
                if ((bytes += length) > MaximumPageBytes) break;
                var fileName = Path.GetFileName(resource.Path!);
                // A text posting's value is trimmed and lower-cased, the form the replica's filter looks up.
                upserts.Add(new ReplicaResource(resource.Id, change.Revision, json, new ReplicaResourceSort
                {
                    Path = resource.Path!,
                    FileName = fileName,
                    CreateDt = resource.CreatedAt,
                    PlayedAt = resource.PlayedAt
                }, [new ReplicaPosting(PropertyPool.Internal, (int)ResourceProperty.FileName, fileName.Trim().ToLowerInvariant())]));
            }
            else deletes.Add(change.ResourceId);

            taken++;
        }

        var complete = taken == changes.Count;
        var sequence = taken == 0 ? after : changes[taken - 1].Revision;
        // Cursor stays null once the page reaches the journal's end.
        var next = new ReplicaCheckpoint(head.Generation, sequence,
            complete ? null : sequence.ToString(System.Globalization.CultureInfo.InvariantCulture), complete, head.CatalogRevision);
        return new ReplicaBatch(expected, next, upserts, deletes, expected is null ? Catalog : [], []);
    }

    /// <summary>
    /// The generation is made once, by the first read after the journal's migration; the gate keeps
    /// two first reads from making two.
    /// </summary>
    private async Task<MetadataSourceHead> HeadAsync(CancellationToken ct)
    {
        if (!journal.Initialized)
        {
            await journal.Gate.WaitAsync(ct);
            try
            {
                if (!await db.MetadataSourceHeads.AnyAsync(ct))
                {
                    db.MetadataSourceHeads.Add(new MetadataSourceHeadDbModel { Generation = Guid.NewGuid().ToString("N") });
                    await db.SaveChangesAsync(ct);
                }

                journal.Initialized = true;
            }
            finally { journal.Gate.Release(); }
        }

        var generation = await db.MetadataSourceHeads.AsNoTracking().OrderBy(h => h.Id).Select(h => h.Generation).FirstAsync(ct);
        var revision = await db.MetadataSourceChanges.MaxAsync(c => (long?)c.Revision, ct) ?? 0;
        return new MetadataSourceHead(generation, revision, CatalogRevision);
    }
}
