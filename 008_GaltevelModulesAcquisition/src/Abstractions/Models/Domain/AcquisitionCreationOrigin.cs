namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>
/// "Who/what triggered this acquisition task" breadcrumb, written into
/// <c>acquisition_task.creation_context</c> (JSON) at task creation time and
/// surfaced in the task card so users can trace where a task came from
/// (resource detail, media library, carousel, detector modal, etc.).
///
/// All fields are optional-with-defaults so partial frontend / backend
/// payloads still parse fine.
/// </summary>
public sealed record AcquisitionCreationOrigin
{
    /// <summary>
    /// Which UI surface initiated the task. Free-form string.
    /// Recommended values: <c>resource-detail</c>, <c>media-library</c>,
    /// <c>carousel-hero</c>, <c>detector-modal</c>, <c>site-collection</c>,
    /// <c>download-task-create-dialog</c>, <c>unknown</c>.
    /// </summary>
    public string Kind { get; init; } = "unknown";

    /// <summary>Originating module: <c>media-library</c> / <c>acquisition</c> / <c>final-workflow</c> / <c>site-collection</c> / <c>user</c>.</summary>
    public string? Module { get; init; }

    /// <summary>Entity type pointing at the trigger context: <c>resource</c> / <c>library</c> / <c>carousel</c> / <c>detector</c> / <c>workspace</c>.</summary>
    public string? EntityKind { get; init; }

    /// <summary>Stable id of the trigger entity - resource id, library id, carousel slot, etc.</summary>
    public string? EntityId { get; init; }

    /// <summary>Optional version token (e.g. resource <c>updated_at</c> when the task was queued).</summary>
    public string? Revision { get; init; }

    /// <summary>Display title - typically the resource title the user was working with.</summary>
    public string? Title { get; init; }

    /// <summary>Optional URL the user clicked through (e.g. the website the detector extracted from).</summary>
    public string? Url { get; init; }

    /// <summary>Recipe definition name (e.g. <c>bangumi-subject-from-bgscan</c>) when known.</summary>
    public string? BuilderId { get; init; }

    /// <summary>Frontend-side state/status label at trigger time (e.g. <c>Found</c>, <c>AutoSuggested</c>).</summary>
    public string? SourceState { get; init; }
}
