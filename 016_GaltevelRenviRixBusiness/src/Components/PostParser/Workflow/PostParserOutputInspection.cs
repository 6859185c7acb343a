/*
 * Exposes post-parser workflow inputs and results to the workflow UI as summaries and metadata
 * blocks. The two records hand their data to the shared static helpers. Summary builds an
 * anonymous object of task, revision, stage and resource counts. Metadata builds a task block and
 * scalar blocks. Both rely on Count, which sorts each resource into one of three requirement
 * buckets.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.RenviRix.Business.Components.PostParser.Workflow;

/// <summary>PostParser-specific presentation facts. Other modules never enumerate these fields.</summary>
public sealed record PostParserInput : IWorkflowSourcePayload, IWorkflowOutputSummary, IWorkflowOutputMetadata
{
    public string Link { get; init; }
    public string? Text { get; init; }
    public string? Title { get; init; }
    public string? SourceHint { get; init; }
    public int? TaskId { get; init; }
    public int Revision { get; init; }

    public object ToWorkflowOutputSummary()
        => PostParserOutputInspection.Summary(this, "input");

    public IReadOnlyList<WorkflowOutputBlock> GetWorkflowOutputMetadata(string activityKind)
        => PostParserOutputInspection.Metadata(this);

    /// <summary>
    /// Yields one source reference only when TaskId is set, with the id and revision formatted in
    /// invariant culture; otherwise it yields an empty list.
    /// </summary>
    IReadOnlyList<WorkflowSourceRef> IWorkflowSourcePayload.SourceRefs => TaskId is int taskId
        ? [new WorkflowSourceRef("postParser", "task", taskId.ToString(CultureInfo.InvariantCulture), Revision.ToString(CultureInfo.InvariantCulture))]
        : [];
}

public sealed record PostParserResultItem(PostParserInput Input, PostDownloadInfo Result) :
    IWorkflowOutputSummary,
    IWorkflowOutputMetadata
{
    public object ToWorkflowOutputSummary()
        => PostParserOutputInspection.Summary(Input, "downloadInformation", Result);

    public IReadOnlyList<WorkflowOutputBlock> GetWorkflowOutputMetadata(string activityKind)
        => PostParserOutputInspection.Metadata(Input, Result);
}

internal static class PostParserOutputInspection
{
    /// <summary>
    /// For the input stage, result is null, so IsComplete and every count come out null rather than
    /// zero.
    /// </summary>
    public static object Summary(PostParserInput input, string stage, PostDownloadInfo? result = null)
        => new
        {
            input.TaskId,
            input.Revision,
            Stage = stage,
            IsComplete = result?.IsComplete,
            ResourceCount = result?.Resources.Count,
            GroupCount = result?.Groups.Count,
            RequiredProcessingCount = Count(result, "required"),
            UnknownProcessingCount = Count(result, "unknown"),
            NotRequiredProcessingCount = Count(result, "notRequired")
        };

    public static IReadOnlyList<WorkflowOutputBlock> Metadata(
        PostParserInput input,
        PostDownloadInfo? result = null)
    {
        var blocks = new List<WorkflowOutputBlock>();
        // The task block is added only when there is a task id; without one, the list starts with
        // the revision scalar.
        if (input.TaskId is { } taskId)
        {
            blocks.Add(new()
            {
                Kind = "task",
                Key = "postParser.task",
                TaskKind = "postParser",
                TaskId = taskId.ToString(CultureInfo.InvariantCulture),
                LabelKey = "workflow.nodeOutput.postParser.task"
            });
        }

        Scalar("revision", input.Revision);
        // Result-derived scalars appear only for result items, after the revision block.
        if (result is not null)
        {
            Scalar("sources", result.Resources.Count);
            Scalar("groups", result.Groups.Count);
            // Count returns a value whenever result is non-null, so .Value holds here.
            Scalar("processingRequired", Count(result, "required")!.Value);
            Scalar("processingUnknown", Count(result, "unknown")!.Value);
            Scalar("processingNotRequired", Count(result, "notRequired")!.Value);
        }

        return blocks;

        // The local function appends to the enclosing blocks list, so block order follows call
        // order, and it prefixes both key and label with postParser.
        void Scalar(string key, int value) => blocks.Add(new()
        {
            Kind = "scalar",
            Key = $"postParser.{key}",
            LabelKey = $"workflow.nodeOutput.postParser.{key}",
            Value = value.ToString(CultureInfo.InvariantCulture)
        });
    }

    private static int? Count(PostDownloadInfo? result, string requirement)
        => result is null
            ? null
            : result.Resources.Count(r =>
            {
                // A null Extraction or any other requirement string counts as unknown, so the
                // three counts always add up to Resources.Count. For example, "required", a null
                // extraction and "optional" give required 1 and unknown 2.
                var effective = r.Extraction is { Requirement: "required" or "notRequired" }
                    ? r.Extraction.Requirement
                    : "unknown";
                return effective == requirement;
            });
}
