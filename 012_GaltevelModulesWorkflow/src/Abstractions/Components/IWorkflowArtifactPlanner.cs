/*
 * Hands an item to the first downstream activity that demands an artifact, looking past activities
 * that declare they preserve such demand. If no registry is available or the search stops early,
 * the item comes back unchanged.
 */
namespace Galtevel.Modules.Workflow.Abstractions.Components;

public sealed record WorkflowPlannedActivity(string Kind, string ConfigJson);

public static class WorkflowArtifactPlanner
{
    public static async Task<object> SatisfyDownstreamAsync(
        WorkflowExecutionContext context,
        object item,
        CancellationToken ct)
    {
        // Without a registered activity registry no planning is possible, so the item passes
        // through as is.
        if (context.Services.GetService(typeof(IWorkflowActivityRegistry)) is not IWorkflowActivityRegistry registry)
        {
            return item;
        }

        for (var index = 0; index < context.FollowingActivities.Count; index++)
        {
            var planned = context.FollowingActivities[index];
            var activity = registry.Get(planned.Kind);
            if (activity is IWorkflowArtifactDemandActivity demand)
            {
                // The demanding activity receives only the activities after itself, so it can in
                // turn plan further downstream.
                var following = context.FollowingActivities.Skip(index + 1).ToList();
                return await demand.TrySatisfyAsync(
                    context.ForPlannedActivity(planned.ConfigJson, following),
                    item,
                    planned.ConfigJson,
                    ct);
            }

            // A kind that is not transparent, or whose config opts out, ends the search. With
            // kinds [transparent, plain, demand], the demand at index 2 is never reached.
            if (activity is not IWorkflowArtifactTransparentActivity transparent ||
                !transparent.PreservesArtifactDemand(planned.ConfigJson))
            {
                break;
            }
        }

        return item;
    }
}
