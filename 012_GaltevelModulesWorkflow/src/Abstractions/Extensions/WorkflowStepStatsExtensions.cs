using System.Text.Json;
using Galtevel.Modules.Workflow.Abstractions.Components;

namespace Galtevel.Modules.Workflow.Abstractions.Extensions;

/// <summary>One entry of a run's saved step statistics: the step's position and its activity kind.</summary>
public sealed record WorkflowStepStat(int StepIndex, string? Kind);

public static class WorkflowStepStatsExtensions
{
    /// <summary>The entries of a run's StepStatsJson; unreadable JSON gives none.</summary>
    public static List<WorkflowStepStat> ParseStepStats(this string json)
    {
        try { return JsonSerializer.Deserialize<List<WorkflowStepStat>>(json, WorkflowJson.Options) ?? []; }
        catch (JsonException) { return []; }
    }
}
