/*
 * Adapts the Workflow plan validator to PostExtractionPlan. Both entry points first normalize the
 * extension of renameExtension steps. ValidateAnalysis reports missing required parameters through
 * a flag instead of passing the plan to full validation. Validate passes the normalized plan to
 * FileProcessingPlanValidator.Validate.
 */
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.Workflow.Artifacts;

namespace Galtevel.Modules.PostParser.Services;

/// <summary>Thin PostExtraction adapter around the Workflow approved-plan schema.</summary>
public static class PostExtractionPlanValidator
{
    public const string IncompletePlanWarning = "PROCESSING_PLAN_INCOMPLETE";

    public static PostExtractionPlan ValidateAnalysis(PostExtractionPlan plan, out bool incomplete)
    {
        incomplete = false;
        // A null plan returns null with incomplete left false.
        if (plan is null) return null!;
        var normalized = Normalize(plan, allowMissingParameters: true);
        incomplete = FileProcessingPlanValidator.HasMissingRequiredParameters(normalized);
        // An incomplete plan keeps no steps and is marked required.
        return incomplete
            ? normalized with { Requirement = "required", Steps = new() }
            : normalized;
    }

    /// <summary>Normalizes and validates a plan.</summary>
    public static PostExtractionPlan Validate(PostExtractionPlan plan)
    {
        if (plan is null) return null!;
        var normalized = Normalize(plan, allowMissingParameters: false);
        FileProcessingPlanValidator.Validate(normalized);
        return normalized;
    }

    private static PostExtractionPlan Normalize(PostExtractionPlan plan, bool allowMissingParameters)
    {
        var normalized = plan with
        {
            Steps = plan.Steps?.Select(step => step is null || step.Op != "renameExtension" ||
                    (allowMissingParameters && string.IsNullOrEmpty(step.Extension))
                ? step : step with { Extension = FileProcessingExtensionNormalizer.Normalize(step.Extension!) }).ToList()
        };
        return normalized;
    }
}
