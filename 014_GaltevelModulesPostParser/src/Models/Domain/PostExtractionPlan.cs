using Galtevel.Modules.Workflow.Artifacts;

namespace Galtevel.Modules.PostParser.Models.Domain;

/// <summary>
/// Resource-level extraction plan; each instance belongs to one
/// <see cref="PostDownloadResource"/>.
/// </summary>
public record PostExtractionPlan : FileProcessingPlan;
