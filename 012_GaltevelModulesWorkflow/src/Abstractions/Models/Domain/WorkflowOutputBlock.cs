/*
 * Holds one output entry as an immutable record. Only Kind and Key are required, and every other
 * field is nullable, so a block carries just the values it sets.
 */
namespace Galtevel.Modules.Workflow.Abstractions.Models.Domain;

public sealed record WorkflowOutputBlock
{
    /// <summary>
    /// Object initializers must set both Kind and Key, or compilation fails.
    /// </summary>
    public required string Kind { get; init; }

    public required string Key { get; init; }

    public string? LabelKey { get; init; }

    public string? Label { get; init; }

    public string? ArtifactId { get; init; }

    public string? OperationId { get; init; }

    public string? Directory { get; init; }

    /// <summary>
    /// These are nullable, so an unset count or size stays distinct from zero.
    /// </summary>
    public int? FileCount { get; init; }

    public long? TotalBytes { get; init; }

    public string? State { get; init; }

    public string? CleanupReceiptId { get; init; }

    public string? CleanupStatus { get; init; }

    public string? ProviderId { get; init; }

    public string? MethodId { get; init; }

    public string? EngineId { get; init; }

    public string? RemotePath { get; init; }

    public string? Url { get; init; }

    public string? TaskKind { get; init; }

    public string? TaskId { get; init; }

    public string? Value { get; init; }

    public string? Code { get; init; }

    public string? Severity { get; init; }

    public string? Message { get; init; }
}
