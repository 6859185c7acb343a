namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>
/// Directory paths produced once at prepare time for a single stage of a single part.
/// Captured verbatim on <c>WorkflowExecution.StateJson</c>; activities read these by
/// stage+part rather than re-resolving the configured per-stage rootDir template, so the
/// folder structure stays stable across edits to the config.
/// </summary>
public sealed record AcquisitionStageDirectory
{
    /// <summary>
    /// Absolute path the stage's activity writes into. Always non-empty: callers fall
    /// back to the configured fallback (e.g. CacheRoot) when the stage has no rootDir.
    /// </summary>
    public string Path { get; init; } = "";

    /// <summary>
    /// Path of the producer that feeds this stage (the stage whose slot sits one position
    /// before this one in the sorted layout). Null for the first stage and for
    /// activities that don't read additional sources.
    /// </summary>
    public string? InputFromPath { get; init; }

    /// <summary>
    /// Path of the consumer that drains this stage (the stage whose slot sits one
    /// position after this one in the sorted layout). Null for the last stage.
    /// </summary>
    public string? OutputToPath { get; init; }
}
