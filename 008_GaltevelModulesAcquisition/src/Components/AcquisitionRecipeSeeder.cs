using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain;
using Microsoft.EntityFrameworkCore;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Workflow.Abstractions.Models.Input;
using Galtevel.Modules.Workflow.Abstractions.Services;
using Microsoft.Extensions.Logging;

namespace Galtevel.Modules.Acquisition.Components;

/// <summary>
/// Pre-seeds the acquisition recipes as workflow definitions on startup.
/// <c>Recipe.Name</c>/<c>Description</c>/<c>Steps</c> map onto the definition's
/// own <c>Name</c>, <c>Description</c> and activity list.
///
/// Idempotent: a recipe with the same name already present is skipped, so
/// repeated restarts never duplicate. A recipe containing an activity kind that
/// is not registered is skipped as well.
/// </summary>
public class AcquisitionRecipeSeeder<TDbContext> where TDbContext : DbContext
{
    private readonly TDbContext _db;
    private readonly IWorkflowDefinitionService _workflows;
    private readonly Galtevel.Modules.Workflow.Abstractions.Components.IWorkflowActivityRegistry _activities;
    private readonly ILogger<AcquisitionRecipeSeeder<TDbContext>> _logger;

    public AcquisitionRecipeSeeder(TDbContext db, IWorkflowDefinitionService workflows,
        Galtevel.Modules.Workflow.Abstractions.Components.IWorkflowActivityRegistry activities,
        ILogger<AcquisitionRecipeSeeder<TDbContext>> logger)
    {
        _db = db;
        _workflows = workflows;
        _activities = activities;
        _logger = logger;
    }

    /// <summary>
    /// Registers each catalog recipe not already present by name. Names seeded earlier in this same
    /// loop are not added to the set, so duplicate names within the catalog would each be added.
    /// </summary>
    public async Task SeedAsync(CancellationToken ct = default)
    {
        // Skip names already present so a re-run over an existing set is a no-op.
        var existing = (await _workflows.GetAll()).Select(w => w.Name).ToHashSet();

        foreach (var recipe in AcquisitionRecipeCatalog.All())
        {
            if (existing.Contains(recipe.Name))
                continue;

            // Materialized once because the steps are counted, checked and mapped again below.
            var steps = recipe.Steps.ToList();
            // A recipe with no steps would become an empty workflow, so it is skipped without a
            // log entry.
            if (steps.Count == 0)
                continue;

            // Every unknown kind is collected before skipping, so the warning lists them all
            // rather than only the first one.
            var unknownKinds = steps.Select(s => s.Kind).Where(IsUnknownActivityKind).ToList();
            if (unknownKinds.Count > 0)
            {
                // The whole recipe is left out rather than seeded with the known steps only, since
                // a partial chain would run differently from the recipe.
                _logger.LogWarning(
                    "Skipped acquisition recipe '{Name}': unknown activity kinds {Kinds}.",
                    recipe.Name, string.Join(", ", unknownKinds));
                continue;
            }

            // A recipe is a preset, not a binding: the definition is a plain,
            // unassigned one.
            var created = await _workflows.Add(new WorkflowDefinitionDetailAddInputModel
            {
                Name = recipe.Name,
                Description = recipe.Description,
                State = WorkflowState.Ready,
                Activities = steps.Select(s => new WorkflowActivityInputModel
                {
                    Kind = s.Kind,
                    ConfigJson = s.ConfigJson ?? "{}",
                    OnItemError = WorkflowActivityErrorBehavior.SkipItem
                }).ToList()
            });

            // Logged only after Add returns, so a failing Add throws out of the loop and leaves
            // the remaining recipes unseeded for this run.
            _logger.LogInformation(
                "Seeded acquisition recipe '{Name}' as workflow definition {Id} with {Steps} activities.",
                recipe.Name, created.Id, steps.Count);
        }
    }

    /// <summary>
    /// Unknown means the registry's TryGet fails for the kind string exactly as written.
    /// </summary>
    private bool IsUnknownActivityKind(string kind) => !_activities.TryGet(kind, out _);
}
