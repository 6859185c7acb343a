/*
 * Turns a task's stored parser output into a PostDownloadInfo, and refuses output that is stale,
 * incomplete, malformed or marked as an error. The task overload checks the task's readiness state
 * first. It then parses the Results JSON through the string overload and rebinds any readiness
 * confirmation in the result to the task's current content snapshot. Every refusal is an
 * ArgumentException with a message for the user, and JSON parse failures are wrapped in the same
 * type. Because of that, HasCompletedDownloadResult can turn any refusal into false by catching
 * one exception type.
 */
using System.Text.Json;
using Galtevel.RenviRix.Business.Components.PostParser.Extensions;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.PostParser.Services;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services;

/// <summary>
/// Reads only a complete saved result for the task's current post content.
/// Tasks store parser output in the row's Results column, keyed by result type.
/// </summary>
public static class PostParserSavedResults
{
    public const string MissingWorkflowRunError =
        "The parsing workflow run no longer exists. Parse this task again.";

    /// <summary>
    /// Web defaults match property names without regard to case, so camelCase and PascalCase stored
    /// results bind the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static bool HasCompletedDownloadResult(PostParserTaskDbModel task)
    {
        // These checks are cheap, so they run before any parsing; deleted tasks and tasks not in
        // the "complete" state are never reported.
        if (task.IsDeleted || task.ParsingState != "complete" ||
            string.IsNullOrWhiteSpace(task.Results))
        {
            return false;
        }

        try
        {
            // The returned value is thrown away; the call is made only for the validation it
            // throws on.
            ReadDownloadInfo(task);
            return true;
        }
        catch (ArgumentException)
        {
            // Only ArgumentException is caught here; any other exception still propagates.
            return false;
        }
    }

    /// <summary>
    /// Enforces the content-readiness assessment tied to the saved result before returning it.
    /// </summary>
    public static PostDownloadInfo ReadDownloadInfo(PostParserTaskDbModel task)
    {
        var readiness = PostParserContentReadinessState.Read(task.ContentReadinessJson);
        // A possibly stale flag rejects the result before Results is even read, so an otherwise
        // valid result is still refused.
        if (readiness.ParsedResultMayBeStale)
        {
            throw new ArgumentException(
                "The post evidence changed after this result was extracted. Complete parsing again before using this result.");
        }

        // A null Results column becomes the JSON literal null, which parses to a non-object root
        // and fails at the format check.
        var result = ReadDownloadInfo(task.Results ?? "null");
        if (result.ContentReadiness is not null)
        {
            var content = task.ToDomainModel().ContentSnapshot;
            var confirmation = content is null ? null : readiness.RebindAssessment(content, result.ContentReadiness);
            // Rejects when there is no snapshot, when the rebound confirmation is not current,
            // when a manual confirmation is no longer backed by manual readiness, or when blocking
            // locks exist.
            if (content is null || !PostContentReadinessPolicy.IsCurrent(content, confirmation) ||
                (result.ContentReadiness.Basis == "manual" &&
                 content.Readiness?.Basis != "manual") ||
                PostContentReadinessPolicy.HasBlockingLocks(content))
            {
                throw new ArgumentException(
                    "The content-readiness confirmation changed. Review and complete parsing before using this result.");
            }

            // The stored confirmation is replaced by the one rebound to the current content.
            result = result with { ContentReadiness = confirmation! };
        }
        return result;
    }

    public static PostDownloadInfo ReadDownloadInfo(string json)
    {
        try
        {
            using var rootDocument = JsonDocument.Parse(json);
            var root = rootDocument.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("The stored parsing result has an invalid format. Parse the post again.");
            }

            // The entry may sit under the name "DownloadInfo" or under the key "1"; when both
            // exist, the name wins.
            if (!root.TryGetProperty("DownloadInfo", out var workflowData) &&
                !root.TryGetProperty("1", out workflowData))
            {
                throw new ArgumentException("The post has no download-information result. Parse the post again.");
            }

            if (workflowData.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("The stored parsing result has an invalid format. Parse the post again.");
            }
            // Errors are checked on the outer entry here and again on the unwrapped data at 107,
            // so an error at either level is refused.
            RejectResultError(workflowData);
            // The data envelope is optional; without it, the entry itself is treated as the
            // payload.
            if (workflowData.TryGetProperty("data", out var nestedData) ||
                workflowData.TryGetProperty("Data", out nestedData))
            {
                workflowData = nestedData;
            }

            if (workflowData.ValueKind != JsonValueKind.Object ||
                (!workflowData.TryGetProperty("resources", out var resources) &&
                 !workflowData.TryGetProperty("Resources", out resources)) ||
                resources.ValueKind != JsonValueKind.Array)
            {
                throw new ArgumentException("The stored parsing result has an invalid format. Parse the post again.");
            }
            RejectResultError(workflowData);

            var result = JsonSerializer.Deserialize<PostDownloadInfo>(workflowData, Json)
                ?? throw new ArgumentException("The stored parsing result has an invalid format. Parse the post again.");
            if (!result.IsComplete)
            {
                throw new ArgumentException("Complete parsing before using this result.");
            }

            // A JSON array with null items deserializes to null elements, and these are refused
            // here.
            if (result.Resources is null || result.Resources.Any(resource => resource is null))
            {
                throw new ArgumentException("The stored parsing result has an invalid format. Parse the post again.");
            }

            return result;
        }
        catch (JsonException ex)
        {
            // The JsonException is kept as the inner exception, while callers see only
            // ArgumentException.
            throw new ArgumentException(
                "The stored parsing result has an invalid format. Parse the post again.", ex);
        }
    }

    private static void RejectResultError(JsonElement data)
    {
        foreach (var name in new[] { "error", "Error" })
        {
            // Absent, null or "" passes; anything else is refused, such as "failed", false, 0 or
            // an object.
            if (data.TryGetProperty(name, out var error) && error.ValueKind != JsonValueKind.Null &&
                (error.ValueKind != JsonValueKind.String || !string.IsNullOrEmpty(error.GetString())))
            {
                throw new ArgumentException("The stored parsing result contains an error. Parse the post again.");
            }
        }
    }
}
