using Galtevel.Abstractions.Components.Tasks;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Galtevel.Modules.Acquisition.Abstractions.Components;

/// <summary>
/// Everything a step is allowed to touch while it executes. Not every parameter is used by every
/// step — a step that only needs the disk ignores the database — but the whole set is passed
/// uniformly so a new one needs no change in callers.
/// </summary>
public record AcquisitionStepContext(
    /// <summary>
    /// The host's root service provider.
    /// Steps resolve their dependencies against this.
    /// </summary>
    IServiceProvider ServiceProvider,

    /// <summary>The logger the step writes its log lines to.</summary>
    ILogger Logger,

    /// <summary>Reports percent-complete back to the hosting block.</summary>
    Func<int, BTaskText, Task> ReportProgress,

    /// <summary>The block's working directory on the host.</summary>
    string WorkingDirectory,

    /// <summary>
    /// This step's own configuration, handed over as the raw string rather than parsed, because
    /// steps differ in shape. A step deserialises it itself via <see cref="GetConfig{T}"/>.
    /// </summary>
    string? ConfigJson = null,

    /// <summary>This block's task, when the hosting is block-task based. Carried for diagnostics.</summary>
    int? AcquisitionTaskId = null,

    /// <summary>The workflow run driving the block. Carried for diagnostics.</summary>
    int? WorkflowRunId = null,

    /// <summary>The workflow definition the run was launched from. Carried for diagnostics.</summary>
    int? WorkflowDefinitionId = null)
{
    /// <summary>
    /// This step's configuration, deserialised from <see cref="ConfigJson"/>, matching on
    /// property names regardless of case. Returns <c>null</c> when no config was supplied, or when
    /// the configuration could not be read; the latter is logged as a warning.
    /// </summary>
    public T? GetConfig<T>() where T : class
    {
        // Whitespace-only text counts as no config. Passing it to the deserializer would throw,
        // and it would then be logged as unreadable.
        if (string.IsNullOrWhiteSpace(ConfigJson))
        {
            return null;
        }

        // Only JsonException is caught. Any other exception from deserialisation propagates to the
        // step.
        try
        {
            // A JSON null literal also yields null here, so a caller cannot tell it apart from a
            // missing config.
            return JsonSerializer.Deserialize<T>(ConfigJson, JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
            // AcquisitionValidationContext.GetConfig throws on malformed JSON, but here execution
            // falls back to null and the step decides how to proceed without config.
            Logger.LogWarning(
                "An acquisition step was given configuration it could not read: {Json}", ConfigJson);
            return null;
        }
    }
}
