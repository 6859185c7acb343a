using Galtevel.Modules.Acquisition.Abstractions.Models.Domain;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Acquisition.Abstractions.Components;

/// <summary>
/// One unit of an acquisition block's pipeline.
///
/// A step that needs the database or other services resolves them through
/// <see cref="AcquisitionStepContext.ServiceProvider"/> in ExecuteAsync.
/// </summary>
public interface IAcquisitionStep
{
    /// <summary>Stable identifier — the builtin node kind. Persisted, so it must not be renamed.</summary>
    string Kind { get; }

    /// <summary>Resource key for the name shown on the palette and on the node.</summary>
    string DisplayName { get; }

    /// <summary>Description of the node. None by default.</summary>
    string? Description => null;

    /// <summary>Resource key for the node description. None by default.</summary>
    string? DescriptionKey => null;

    /// <summary>The config POCO's type, which the front end renders as a config form.</summary>
    Type ConfigType { get; }

    /// <summary>
    /// The <see cref="AcquisitionLeadKind"/> values this step can start from. Declared by each step
    /// itself, so a new step declares its own lead types. <c>null</c> by default.
    /// </summary>
    IReadOnlyList<AcquisitionLeadKind>? AcceptedLeadKinds => null;

    /// <summary>
    /// Processes one work item and returns the outcome of the step.
    /// </summary>
    Task<AcquisitionStepOutcome> ExecuteAsync(AcquisitionStepContext ctx, AcquisitionWorkItem item, CancellationToken ct);

    /// <summary>
    /// Checks the configuration the user has supplied, before a run is attempted.
    ///
    /// <para>Called with <see cref="AcquisitionValidationContext.IsExecution"/> <c>false</c> while the user is
    /// editing, where most fields are legitimately still empty, and with it <c>true</c>
    /// at execution, where a required field that is empty has no value to fall back on.</para>
    ///
    /// The default reports a valid configuration, since many steps take none.
    /// </summary>
    Task<IReadOnlyList<AcquisitionValidationIssue>> ValidateConfigurationAsync(
        AcquisitionValidationContext context,
        CancellationToken ct
    ) => Task.FromResult<IReadOnlyList<AcquisitionValidationIssue>>(Array.Empty<AcquisitionValidationIssue>());

    /// <summary>
    /// Continues a node a step suspended to wait at.
    ///
    /// <para><paramref name="signal"/> carries what produced the resume.</para>
    ///
    /// <para>The default throws: a step that never suspends has nothing to continue, and a resume
    /// reaching it is a misconfigured node, which must fail loudly rather than silently complete.</para>
    /// </summary>
    Task<AcquisitionStepOutcome> ResumeAsync(
        AcquisitionStepContext ctx,
        AcquisitionWorkItem item,
        AcquisitionResumeSignal signal,
        CancellationToken ct) =>
        throw new NotSupportedException($"Step '{Kind}' does not suspend, so it cannot be resumed.");
}

/// <summary>Everything a step is allowed to touch while it validates.</summary>
/// <param name="Services">The host's root service provider.</param>
/// <param name="ConfigJson">The config being validated.</param>
/// <param name="IsExecution">
/// <c>false</c> while the user is editing, <c>true</c> at execution. A step may use this to skip
/// checks that only make sense once the config is expected to be complete.
/// </param>
public record AcquisitionValidationContext(
    IServiceProvider Services,
    string? ConfigJson,
    bool IsExecution = false,
    AcquisitionLeadKind? LeadKind = null,
    string? LeadValue = null,
    IReadOnlyList<AcquisitionLink>? InitialLinks = null)
{
    /// <summary>
    /// This step's configuration, deserialised from <see cref="ConfigJson"/>.
    /// Returns <c>null</c> for empty JSON; malformed JSON throws.
    /// </summary>
    public T? GetConfig<T>() where T : class =>
        string.IsNullOrWhiteSpace(ConfigJson)
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<T>(ConfigJson, System.Text.Json.JsonSerializerOptions.Web);
}

/// <summary>
/// One problem a step found with its configuration.
/// </summary>
/// <param name="Code">
/// A stable identifier for the problem — <c>"missing_path"</c>,
/// not a sentence, so the wording can follow the language the user is viewing.
/// </param>
/// <param name="Message">A readable description, for anything that cannot look the code up.</param>
/// <param name="MessageKey">An optional resource key to render <paramref name="Message"/> with instead.</param>
/// <param name="Severity">
/// <c>"error"</c> by default.
/// </param>
/// <param name="DependsOnPayload">
/// <c>true</c> when the verdict depends on data that only exists once the node has run.
/// </param>
public record AcquisitionValidationIssue(
    string Code,
    string Message,
    string? MessageKey = null,
    string Severity = "error",
    bool DependsOnPayload = false);
