namespace Galtevel.Modules.Workflow.Abstractions.Models.Domain;

public sealed record WorkflowNodeExecution
{
    public long Id { get; init; }
    public string NodeId { get; init; } = "";
    public int StepIndex { get; init; }
    public string Kind { get; init; } = "";
    public int Attempt { get; init; }
    /// <summary>
    /// Defaults to "running", so a record built without setting Status reads as still in progress.
    /// </summary>
    public string Status { get; init; } = "running";

    /// <summary>
    /// IsoDateTimeConverter makes Newtonsoft.Json read and write this time as ISO 8601 text.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.IsoDateTimeConverter))]
    public DateTime StartedAt { get; init; }

    /// <summary>
    /// Null while the step has not finished.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.IsoDateTimeConverter))]
    public DateTime? CompletedAt { get; init; }

    public int InputCount { get; init; }
    public int OutputCount { get; init; }
    public int FailedCount { get; init; }
    /// <summary>
    /// Defaults to "initial" for a first entry into the node.
    /// </summary>
    public string ResumeKind { get; init; } = "initial";
    public string? WaitReason { get; init; }

    /// <summary>
    /// Per-step capture of what this node produced.
    /// </summary>
    public System.Collections.Generic.List<WorkflowOutputBlock> Outputs { get; init; } = [];

    /// <summary>
    /// True when the recorded <see cref="Outputs"/> was clamped before being persisted.
    /// </summary>
    public bool OutputsTruncated { get; init; }

    /// <summary>
    /// What entered this node, one row per incoming entity.
    /// </summary>
    public List<WorkflowOutputBlock> Inputs { get; init; } = [];

    /// <summary>
    /// Distinguishes an empty Inputs list that was captured from one that was never captured, so an
    /// empty list alone does not mean no entities arrived.
    /// </summary>
    public bool InputsRecorded { get; init; }

    /// <summary>
    /// True when <see cref="Inputs"/> was clamped before being persisted.
    /// </summary>
    public bool InputsTruncated { get; init; }
}
