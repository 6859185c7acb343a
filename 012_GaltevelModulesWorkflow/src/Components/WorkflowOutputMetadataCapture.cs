/*
 * Gathers structured output blocks from workflow items, cleans each one according to its kind, and
 * keeps the set within a block count and a serialized-size limit. AddItem asks an item for its
 * blocks and passes them to Add. Add runs each block through Normalize, which uses Text and
 * SafeUrl. Read deserializes stored JSON and passes it through a fresh capture's Add, so stored
 * data goes through the same limits again. The same source also merges run-action descriptors from
 * providers and hands out one mutation lock per run id.
 */
using System.Collections;
using System.Text.Json;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.Modules.Workflow.Components;

public sealed class WorkflowOutputMetadataCapture
{
    public const int MaximumBlocks = 64; public const int MaximumCharacters = 524_288; private readonly List<WorkflowOutputBlock> _outputs = new();
    public IReadOnlyList<WorkflowOutputBlock> Outputs => _outputs; public bool Truncated { get; private set; }
    public string Json => System.Text.Json.JsonSerializer.Serialize(_outputs, WorkflowJson.Options);
    public void AddItem(object item, string activityKind)
    {
        // Items that do not implement the metadata interface are skipped and nothing is marked
        // truncated.
        if (item is not IWorkflowOutputMetadata producer) return;
        // Any exception from the producer becomes a single warning block, and because blocks are
        // keyed by Kind and Key, repeated failures keep overwriting that one block.
        try { Add(producer.GetWorkflowOutputMetadata(activityKind)); }
        catch { Add([new WorkflowOutputBlock { Kind = "warning", Key = "metadata-unavailable", Code = "WORKFLOW_METADATA_UNAVAILABLE", Severity = "warning" }]); }
    }
    public void Add(IEnumerable<WorkflowOutputBlock?> outputs)
    {
        var seen = 0;
        foreach (var output in outputs)
        {
            // At most 128 entries are read per call; the 129th stops the whole call, while each
            // rejected block below only skips itself.
            if (++seen > 128) { Truncated = true; return; }
            var safe = Normalize(output); if (safe is null) { Truncated = true; continue; }
            // A block with the same Kind and Key replaces the earlier one in place, so the later
            // one wins and does not count against MaximumBlocks.
            var existing = _outputs.FindIndex(o => o.Kind == safe.Kind && o.Key == safe.Key);
            if (existing < 0 && _outputs.Count >= MaximumBlocks) { Truncated = true; continue; }
            var previous = existing >= 0 ? _outputs[existing] : null;
            if (existing >= 0) _outputs[existing] = safe; else _outputs.Add(safe);
            // The whole list is serialized again after each change, and a result over the
            // character limit is undone by restoring the replaced block or removing the appended
            // one.
            if (Json.Length > MaximumCharacters) { if (existing >= 0) _outputs[existing] = previous!; else _outputs.RemoveAt(_outputs.Count - 1); Truncated = true; }
        }
    }
    public static WorkflowOutputBlock? Normalize(WorkflowOutputBlock? block)
    {
        if (block is null || string.IsNullOrWhiteSpace(block.Key)) return null;
        WorkflowOutputBlock? safe = new WorkflowOutputBlock { Kind = block.Kind, Key = Text(block.Key, 256)!, LabelKey = Text(block.LabelKey, 256), Label = Text(block.Label, 1024) };
        // A null result covers unknown kinds, an artifact without ArtifactId and a task without
        // TaskId, and Add counts it as truncation; negative counts become null and any severity
        // other than info or error becomes warning.
        safe = block.Kind switch
        {
            "artifact" when !string.IsNullOrWhiteSpace(block.ArtifactId) => safe with { ArtifactId = Text(block.ArtifactId, 256)!, OperationId = Text(block.OperationId, 256), Directory = Text(block.Directory, 4096), FileCount = block.FileCount >= 0 ? block.FileCount : null, TotalBytes = block.TotalBytes >= 0 ? block.TotalBytes : null, State = Text(block.State, 64), CleanupReceiptId = Text(block.CleanupReceiptId, 256), CleanupStatus = Text(block.CleanupStatus, 64) },
            "remote" => safe with { ProviderId = Text(block.ProviderId, 128), MethodId = Text(block.MethodId, 128), EngineId = Text(block.EngineId, 128), RemotePath = Text(block.RemotePath, 4096), Url = SafeUrl(block.Url) },
            "task" when !string.IsNullOrWhiteSpace(block.TaskId) => safe with { TaskKind = Text(block.TaskKind, 128), TaskId = Text(block.TaskId, 256) },
            "detail" => safe with { Value = Text(block.Value, 65536) },
            "scalar" => safe with { Value = Text(block.Value, 2048) },
            "warning" => safe with { Code = Text(block.Code, 128), Severity = block.Severity is "info" or "error" ? block.Severity : "warning", Message = Text(block.Message, 1024) },
            _ => null,
        };
        return safe;
    }
    private static string? SafeUrl(string? value) { if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(uri.UserInfo)) return null; var safe = uri.GetLeftPart(UriPartial.Path); return safe.Length <= 4096 ? safe : null; }

    public static List<WorkflowOutputBlock> Read(string? json, bool includeDetails = false)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        // Detail blocks are left out unless requested, and malformed JSON gives an empty list
        // because only JsonException is caught.
        try { var capture = new WorkflowOutputMetadataCapture(); capture.Add(System.Text.Json.JsonSerializer.Deserialize<List<WorkflowOutputBlock>>(json, WorkflowJson.Options) ?? new()); return capture.Outputs.Where(b => includeDetails || b.Kind != "detail").ToList(); }
        catch (JsonException) { return new(); }
    }
    /// <summary>
    /// Control characters are removed before the limit applies, so with limit 2, "a\tbc" becomes
    /// "ab"; null or whitespace-only input gives null.
    /// </summary>
    internal static string? Text(string? text, int limit = 1024) => string.IsNullOrWhiteSpace(text) ? null : new string(text.Where(c => !char.IsControl(c)).Take(limit).ToArray());
}
public sealed class WorkflowRunActionRegistry
{
    private readonly IEnumerable<IWorkflowRunActionProvider> _providers;
    public WorkflowRunActionRegistry(IEnumerable<IWorkflowRunActionProvider> providers) => _providers = providers;
    public async ValueTask<IReadOnlyList<WorkflowRunActionDescriptor>> DescribeAsync(WorkflowRunActionContext context, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var actions = new List<WorkflowRunActionDescriptor>();
        foreach (var provider in _providers)
        {
            ct.ThrowIfCancellationRequested();
            if (!provider.CanHandle(context)) continue;
            var results = await provider.DescribeAsync(context, ct);
            if (results.Count > 0) actions.AddRange(results);
        }
        // Actions missing an Id or CapabilityId are dropped, and for a duplicate Id under ordinal
        // comparison the first one in provider order is kept.
        return actions.Where(action => !string.IsNullOrWhiteSpace(action.Id) && !string.IsNullOrWhiteSpace(action.CapabilityId)).GroupBy(action => action.Id, StringComparer.Ordinal).Select(group => group.First()).ToArray();
    }
}
/// <summary>
/// Each run id lazily gets one semaphore with a count of one, so callers holding it change that run
/// one at a time; entries are never removed.
/// </summary>
public static class WorkflowRunMutationGate
{ private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, SemaphoreSlim> Gates = new(); public static SemaphoreSlim For(int runId) => Gates.GetOrAdd(runId, _ => new SemaphoreSlim(1, 1)); }
