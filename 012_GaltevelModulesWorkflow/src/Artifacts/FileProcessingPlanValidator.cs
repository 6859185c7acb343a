/*
 * Checks a plan in a fixed order and throws InvalidOperationException at the first failure:
 * required parameters, then extraction layouts, then unique step ids.
 */
namespace Galtevel.Modules.Workflow.Artifacts;

/// <summary>Checks a file processing plan before it is stored or run.</summary>
public static class FileProcessingPlanValidator
{
    /// <summary>
    /// A null step counts as missing; each known op needs its one field, and any other op only a
    /// non-empty Op, e.g. move without TargetDirectory gives true, while zip alone gives false.
    /// </summary>
    public static bool HasMissingRequiredParameters(FileProcessingPlan plan) =>
        plan.Steps.Any(s => s is null || s.Op switch
        {
            "renameExtension" => string.IsNullOrEmpty(s.Extension),
            "rename" => string.IsNullOrEmpty(s.TargetName),
            "move" => string.IsNullOrEmpty(s.TargetDirectory),
            "replaceText" => string.IsNullOrEmpty(s.FindText),
            _ => string.IsNullOrEmpty(s.Op)
        });

    public static void Validate(FileProcessingPlan plan)
    {
        if (HasMissingRequiredParameters(plan))
        {
            throw new InvalidOperationException("Every file processing step needs its required parameters.");
        }

        // Reached only once no step is null, because the first check already threw on a null step.
        if (plan.Steps.Any(s => !FileExtractionLayouts.Valid(s.ExtractionLayout)))
        {
            throw new InvalidOperationException("Choose a valid archive extraction layout.");
        }

        // Steps with an empty Id are exempt; two steps with Id a fail, while a and A stay distinct
        // under the default string comparer.
        if (plan.Steps.Where(s => s.Id != "").GroupBy(s => s.Id).Any(g => g.Count() > 1))
        {
            throw new InvalidOperationException("File processing step ids must be unique.");
        }
    }
}
