namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

/// <summary>
/// Revision-bound identity used by both preview and deletion.
/// </summary>
public sealed record PostParserTaskDeletionSelection
{
    public int TaskId { get; set; }
    /// <summary>
    /// Paired with TaskId, this binds the selection to the task's state as the preview showed it.
    /// </summary>
    public int Revision { get; set; }
    public int? WorkflowRunId { get; set; }
}

/// <summary>
/// A revision-bound operation preview.
/// </summary>
public sealed record PostParserTaskDeletionPreview
{
    /// <summary>
    /// Defaults to an empty scope, which by the rule on PostParserTaskFilterScope stands for every
    /// task rather than none.
    /// </summary>
    public PostParserTaskFilterScope Scope { get; set; } = new();
    public int Count { get; set; }
    public List<PostParserTaskDeletionSelection> Tasks { get; set; } = [];
}

/// <summary>
/// Destructive input. Callers submit the selection set
/// returned by <see cref="PostParserTaskDeletionPreview"/>.
/// </summary>
public sealed record ConfirmPostParserTaskDeletionInput
{
    /// <summary>
    /// Unlike the preview's scope, this has no default and stays null unless the caller sets it.
    /// </summary>
    public PostParserTaskFilterScope Scope { get; set; }
    public List<PostParserTaskDeletionSelection> Tasks { get; set; } = [];
}

/// <summary>
/// Final deletion result with one outcome per task in
/// <see cref="Items"/>.
/// </summary>
public sealed record PostParserTaskDeletionResult
{
    public int RequestedCount { get; set; }
    public int DeletedCount { get; set; }
    public int SkippedCount { get; set; }
    public List<PostParserTaskDeletionOutcome> Items { get; set; } = [];
}

/// <summary>
/// Reason is optional and is null when only TaskId and Outcome are given.
/// </summary>
public sealed record PostParserTaskDeletionOutcome(
    int TaskId,
    string Outcome,
    string? Reason = null);

/// <summary>
/// Shared revision-bound row identity accepted by every selection operation.
/// </summary>
public sealed record PostParserTaskSelectionSnapshot(
    int TaskId,
    int Revision,
    int? WorkflowRunId);

/// <summary>
/// Selection resolved from a saved filter scope. <see cref="LimitExceeded"/>
/// tells whether the matched tasks went over the allowed limit.
/// </summary>
public sealed record PostParserTaskFilteredSelection(
    int MatchedCount,
    bool LimitExceeded,
    IReadOnlyList<PostParserTaskSelectionSnapshot> Tasks);

/// <summary>
/// Server-side filter scope for acting on all tasks matching the user's
/// current list filters. No field set = every task.
/// </summary>
public sealed record PostParserTaskFilterScope
{
    public string? Keyword { get; set; }
    public string? Status { get; set; }
    public string? ReasonCode { get; set; }
}
