/*
 * Maps a task's run status and saved parsing state to one list group; IsFailed gives a failure
 * test from the task's stored state.
 */
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services;

/// <summary>Puts a parser task in its list group from its run and its saved parsing state.</summary>
public static class PostParserTaskSummary
{
    /// <summary>
    /// A live run decides the group first. Otherwise failure wins, then pending with no run, then
    /// attention or a partial or awaitingAi state. Example: with no run, state complete, no
    /// resources and all targets holding data, the result is completed; with neither resources nor
    /// data it is attention.
    /// </summary>
    public static string Classify(int? workflowRunId, WorkflowRunStatus? workflowStatus, string parsingState,
        bool failed, bool attention, bool hasResources, bool allTargetsHaveData) =>
        workflowStatus switch
        {
            WorkflowRunStatus.Queued => "queued",
            WorkflowRunStatus.Running or WorkflowRunStatus.Cancelling => "running",
            WorkflowRunStatus.Paused => "paused",
            _ => failed ? "failed"
                : parsingState == "pending" && workflowRunId == null ? "pending"
                : attention || parsingState is "partial" or "awaitingAi" ? "attention"
                : hasResources || allTargetsHaveData ? "completed"
                : "attention"
        };

    public static bool IsFailed(PostParserTask task) => task.ParsingState == "failed" || task.Error != null;
}
