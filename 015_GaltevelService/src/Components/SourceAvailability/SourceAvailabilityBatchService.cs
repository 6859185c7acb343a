/*
 * Probes every source of the chosen acquisitions one after another, saves the rows as a batch file
 * named by a fresh GUID, and later applies a saved batch back to the database. Rows are matched to
 * sources again by a SHA-256 fingerprint of the source's id (or index) and URL. So a source whose
 * id or url changed after the preview matches no row and is counted unchanged. Previews read
 * acquisitions untracked, while applying loads them tracked, rewrites SourceRefsJson, saves once,
 * and then rewrites the batch file with AppliedAt.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galtevel.Infrastructures.Components.App;
using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain;
using Galtevel.RenviRix.Business;
using Galtevel.Service.Components.SourceAvailability.Probes;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Service.Components.SourceAvailability;

/// <summary>
/// Checks whether the download sources of acquisitions are still up. An acquisition's sources are
/// the JSON array in its SourceRefsJson, kept as plan sources are (id, url, accessCode and the
/// manualAvailabilityOverride); each is checked by the first probe, in registration order, that
/// accepts its link. A preview is kept as a JSON file in the data directory; applying it records
/// an override on each source found available and removes it from each found unavailable.
/// </summary>
public sealed class SourceAvailabilityBatchService(GaltevelDbContext db,
    IEnumerable<ISourceAvailabilityProbe> probes, AppService app)
{
    /// <summary>
    /// The key of the override object inside each source's JSON object. ProbeAsync reads it into
    /// the row; ApplyAsync writes or removes it.
    /// </summary>
    private const string OverrideKey = "manualAvailabilityOverride";
    /// <summary>
    /// Each probe gets at most this long through a linked token, and running out gives an unknown
    /// row rather than ending the batch.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Batches are kept as {id}.json here. Save writes them and GetBatchAsync reads them.
    /// </summary>
    private string Folder => Path.Combine(app.AppDataDirectory, "source-availability", "batches");

    /// <summary>
    /// Probes one acquisition's sources without saving a batch. A missing or soft-deleted
    /// acquisition throws KeyNotFoundException.
    /// </summary>
    public async Task<List<SourceAvailabilityRow>> GetAsync(int id, CancellationToken ct) =>
        await ProbeAsync(await FindAsync(id, ct), ct);

    public async Task<SourceAvailabilityBatchView> PreviewAsync(SourceAvailabilityPreviewInput input,
        CancellationToken ct)
    {
        // A null or empty list throws ArgumentException, which ErrorResponseFilter answers as a
        // 400 carrying this message.
        if (input.AcquisitionIds is not { Count: > 0 }) throw new ArgumentException("SOURCE_AVAILABILITY_BATCH_EMPTY");
        var tasks = new List<AcquisitionTaskDbModel>();
        // Duplicate ids are probed once. Every id is looked up before any probe runs, so an
        // unknown id fails before any host is contacted.
        foreach (var id in input.AcquisitionIds.Distinct())
            tasks.Add(await FindAsync(id, ct));
        var rows = new List<SourceAvailabilityRow>();
        // Sources are probed sequentially, so a preview can take up to 30 seconds per source that
        // does not answer.
        foreach (var task in tasks)
            rows.AddRange(await ProbeAsync(task, ct));
        var batch = new SourceAvailabilityBatchView(Guid.NewGuid().ToString("N"), DateTime.UtcNow, null, rows);
        Save(batch);
        return batch;
    }

    public Task<SourceAvailabilityBatchView> GetBatchAsync(string id, CancellationToken ct)
    {
        var path = Path.Combine(Folder, $"{id}.json");
        // Only a 32-hex-digit id of the form Save writes is turned into a file name. Anything
        // else, such as "../x", ends in KeyNotFoundException (404).
        if (!Guid.TryParseExact(id, "N", out _) || !File.Exists(path)) throw new KeyNotFoundException($"No source availability batch {id}.");
        return Task.FromResult(JsonSerializer.Deserialize<SourceAvailabilityBatchView>(File.ReadAllText(path))!);
    }

    public async Task<SourceAvailabilityApplyResult> ApplyAsync(SourceAvailabilityApplyInput input,
        CancellationToken ct)
    {
        // A batch that was already applied can be applied again. That recomputes the counts and
        // stamps a new AppliedAt.
        var batch = await GetBatchAsync(input.BatchId, ct);
        var now = DateTime.UtcNow;
        int confirmed = 0, cleared = 0, unchanged = 0;
        // Grouping rows by acquisition loads, parses and writes each acquisition once.
        foreach (var group in batch.Rows.GroupBy(r => r.AcquisitionId))
        {
            // This query is tracked, unlike FindAsync, so the SourceRefsJson change is saved
            // below. An acquisition deleted since the preview gives an empty array, so all of its
            // rows count as unchanged.
            var task = await db.AcquisitionTasks.SingleOrDefaultAsync(t => t.Id == group.Key && t.DeletedAt == null, ct);
            JsonArray sources = task == null ? [] : Sources(task);
            foreach (var row in group)
            {
                // Recomputes each source's fingerprint at its current position. A source without
                // an id that moved, say from index 1 to 0, gets a new fingerprint and finds no
                // row.
                var source = sources.Select((s, i) => (Source: s as JsonObject, Index: i))
                    .FirstOrDefault(s => s.Source != null && Fingerprint(s.Source, s.Index) == row.SourceFingerprint).Source;
                if (source != null && row.Status == "available")
                {
                    // Replaces any earlier override. The hash is taken over the resolved URL when
                    // the probe followed the link, and over the source URL otherwise.
                    source[OverrideKey] = JsonSerializer.SerializeToNode(new AcquisitionSourceAvailabilityOverride(
                        task!.Id, row.SourceFingerprint, Hash(row.ResolvedUrl ?? row.Url), now), JsonSerializerOptions.Web);
                    confirmed++;
                }
                else if (source != null && row.Status == "unavailable" && source.Remove(OverrideKey)) cleared++;
                else unchanged++;
            }

            // Deleted acquisitions are skipped; every other acquisition in the batch gets its JSON
            // rewritten and UpdatedAt bumped, changed or not.
            if (task == null) continue;
            task.SourceRefsJson = sources.ToJsonString();
            task.UpdatedAt = now;
        }

        // One save covers every acquisition. The batch file is stamped only after it succeeds.
        await db.SaveChangesAsync(ct);
        Save(batch with { AppliedAt = now });
        return new SourceAvailabilityApplyResult(batch.Id, confirmed, cleared, unchanged);
    }

    private async Task<AcquisitionTaskDbModel> FindAsync(int id, CancellationToken ct) =>
        await db.AcquisitionTasks.AsNoTracking().SingleOrDefaultAsync(t => t.Id == id && t.DeletedAt == null, ct)
        ?? throw new KeyNotFoundException($"No acquisition has id {id}.");

    private async Task<List<SourceAvailabilityRow>> ProbeAsync(AcquisitionTaskDbModel task, CancellationToken ct)
    {
        var rows = new List<SourceAvailabilityRow>();
        // The index is the source's position in the array, used in place of a missing id.
        foreach (var (source, index) in Sources(task).Select((s, i) => (s!.AsObject(), i)))
        {
            var url = (string?) source["url"] ?? "";
            // The first probe in registration order that accepts the link is used, and
            // UnsupportedSourceAvailabilityProbe accepts any link. A url that is not absolute,
            // such as "" or "a/b", gets no probe.
            var probe = Uri.TryCreate(url, UriKind.Absolute, out var link) ? probes.First(p => p.Accepts(link)) : null;
            SourceAvailabilityProbeResult result;
            // The caller's cancellation and the 30-second timeout both cancel the probe. Each
            // source gets its own token source, disposed at the end of that iteration.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ProbeTimeout);
            try
            {
                result = probe == null
                    ? new SourceAvailabilityProbeResult("unsupported", "The source is not an absolute URL.")
                    : await probe.ProbeAsync(link!, (string?) source["accessCode"], timeout.Token);
            }
            catch (Exception e) when (e is HttpRequestException or JsonException or InvalidOperationException or KeyNotFoundException ||
                                      e is OperationCanceledException && !ct.IsCancellationRequested)
            {
                // Cancellation while ct is not cancelled can only be the timeout. A cancel from
                // the caller is not caught and ends the whole preview.
                result = SourceAvailabilityProbeResult.Unknown(e is OperationCanceledException
                    ? "The host did not answer in time." : e.Message);
            }

            // A source without an id gets its index as text, so the third source becomes "2".
            // Probe holds the probe's class name, or null when there was none.
            rows.Add(new SourceAvailabilityRow(task.Id, (string?) source["id"] ?? $"{index}", url,
                Fingerprint(source, index), probe?.GetType().Name, result.Status, result.Detail,
                result.ResolvedUrl?.AbsoluteUri,
                source[OverrideKey]?.Deserialize<AcquisitionSourceAvailabilityOverride>(JsonSerializerOptions.Web)));
        }

        return rows;
    }

    /// <summary>
    /// Empty or whitespace JSON means no sources; any other value must parse to an array.
    /// </summary>
    private static JsonArray Sources(AcquisitionTaskDbModel task) =>
        string.IsNullOrWhiteSpace(task.SourceRefsJson) ? [] : JsonNode.Parse(task.SourceRefsJson)!.AsArray();

    /// <summary>A source's fingerprint within its acquisition: its id (or place) and its URL.</summary>
    private static string Fingerprint(JsonObject source, int index) =>
        Hash($"{(string?) source["id"] ?? $"{index}"}\n{(string?) source["url"] ?? ""}");

    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 text, always 64 characters.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private void Save(SourceAvailabilityBatchView batch)
    {
        // The folder is created on first save.
        Directory.CreateDirectory(Folder);
        // Saving a batch with the same id overwrites its file, which is how ApplyAsync records
        // AppliedAt.
        File.WriteAllText(Path.Combine(Folder, $"{batch.Id}.json"), JsonSerializer.Serialize(batch));
    }
}
