/*
 * Immutable record for one candidate source of a plan part. It holds the URL, the original URL and
 * an optional resolution chain, plus provider, access, account and processing fields and an
 * optional raw JSON correction. Attributes target both System.Text.Json and Newtonsoft.Json.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using Galtevel.Modules.Acquisition.Abstractions.Serialization;
using Galtevel.Modules.Workflow.Artifacts;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

public sealed record AcquisitionPlanSource
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AcquisitionSourceAvailabilityOverride? ManualAvailabilityOverride { get; init; }

    public string Id { get; init; } = "";
    public string Url { get; init; } = "";
    public string? OriginalUrl { get; init; }

    public List<string>? ResolutionChain { get; init; }

    /// <summary>
    /// Defaults to "auto" when unset.
    /// </summary>
    public string Kind { get; init; } = "auto";
    public string? ProviderId { get; init; }
    public string? AccessCode { get; init; }
    public string? ArchivePassword { get; init; }
    public string? MethodId { get; init; }
    public string? AccountId { get; init; }
    public FileProcessingPlan? Processing { get; init; }
    public string? OriginalProcessingPlanJson { get; init; }
    public string? ProcessingIssueCode { get; init; }
    public WorkflowSourceRef? ProcessingSource { get; init; }
    public string? AppliedProcessingRevisionId { get; init; }

    /// <summary>
    /// Kept as a raw JsonElement so the correction's shape is not fixed here. The custom converter
    /// lets Newtonsoft.Json handle it, and System.Text.Json skips it when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Newtonsoft.Json.JsonConverter(typeof(JsonElementNewtonsoftConverter))]
    public JsonElement? SourceCorrection { get; init; }
}
