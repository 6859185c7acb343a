using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;

namespace Galtevel.Modules.Acquisition.Renaming;

/// <summary>
/// Seam between the naming service and the preview cache and crash journal.
/// </summary>
public sealed class ResourceNamingPlanStore : IDisposable
{
    private const long MaximumPlanMembers = 100_000;
    private static readonly TimeSpan PreviewLifetime = TimeSpan.FromHours(4);

    private string _journal;

    /// <summary>
    /// Previews wait here between the preview and the apply.
    /// </summary>
    private readonly MemoryCache _previews;

    public ResourceNamingPlanStore(string journalDirectory)
    {
        _journal = journalDirectory;
        _previews = new MemoryCache(new MemoryCacheOptions { SizeLimit = 100_000 });
        // An initial and maximum count of 1 admits a single holder at a time.
        ApplyGate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Lets one apply run at a time.
    /// </summary>
    internal SemaphoreSlim ApplyGate { get; }

    /// <summary>
    /// Costed by the sources of each group, not by the number of groups.
    /// </summary>
    internal void Save(string id, NamingPlan plan)
    {
        // Each group costs its source count plus one, so a plan of 3 groups with 2, 0 and 5
        // sources costs 10.
        var cost = plan.Groups.Values.Sum(g => (long)g.Sources.Count + 1);
        if (cost > MaximumPlanMembers) throw new ArgumentException("The selection is too large. Scan a smaller folder.");

        // The size is at least 1, because a MemoryCache with a SizeLimit rejects entries that have
        // no size; an empty plan still costs one unit.
        _previews.Set(id, plan,
            new MemoryCacheEntryOptions { Size = Math.Max(1, cost), AbsoluteExpirationRelativeToNow = PreviewLifetime });

        // A plan that does not fit in the remaining size limit is not stored.
        if (!_previews.TryGetValue(id, out _)) throw new InvalidOperationException("The preview cache is full. Scan a smaller folder.");
    }

    internal NamingPlan Get(string id) =>
        _previews.TryGetValue(id, out NamingPlan? plan) && plan is not null
            ? plan
            : throw new ArgumentException("RN_PLAN");

    /// <summary>
    /// Drops a consumed preview.
    /// </summary>
    internal void Forget(string id) => _previews.Remove(id);

    /// <summary>
    /// New files, never overwritten: the first record of a group is the one kept.
    /// </summary>
    internal void Record(string planId, string root, string groupId, string target, IReadOnlyList<NamingMove> moves)
    {
        Directory.CreateDirectory(_journal);
        // CreateNew throws if the journal file already exists, so a second record for the same
        // plan and group fails instead of replacing the first.
        using var record = new FileStream(Path.Combine(_journal, $"{planId}-{groupId}.json"),
            FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        JsonSerializer.Serialize(record, new { root, target, moves, RecordedAt = DateTimeOffset.UtcNow },
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
        // Flushing to disk before returning means the record survives a crash that happens during
        // the move that follows.
        record.Flush(true);
    }

    public void Dispose()
    {
        _previews.Dispose();
        ApplyGate.Dispose();
    }
}
