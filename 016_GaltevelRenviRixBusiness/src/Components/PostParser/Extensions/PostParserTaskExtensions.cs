/*
 * Maps post parser tasks from database row to domain record to view model, and maps search input
 * from its input form to its domain form. JSON columns are deserialized with web defaults on the
 * way in. On the way out, each result node is serialized back to a JSON string.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain.Constants;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Input;
using Galtevel.RenviRix.Business.Components.PostParser.Models.View;

namespace Galtevel.RenviRix.Business.Components.PostParser.Extensions;

public static class PostParserTaskExtensions
{
    /// <summary>
    /// WorkflowStatus, Group, AttentionReasons, AutoBuyThreshold and MinimumRemainingCoins are not
    /// set here, so they keep their defaults: null, null, an empty list, 0 and 0.
    /// </summary>
    public static PostParserTask ToDomainModel(this PostParserTaskDbModel model) => new()
    {
        Id = model.Id,
        Source = model.Source,
        Link = model.Link,
        Title = model.Title,
        ParsingState = model.ParsingState,
        Revision = model.Revision,
        WorkflowRunId = model.WorkflowRunId,
        CreatedAt = model.CreatedAt,
        ParsedAt = model.ParsedAt,
        Error = model.Error,
        Results = Read<Dictionary<PostParseTarget, JsonNode?>>(model.Results),
        ContentSnapshot = Read<PostContent>(model.ContentSnapshotJson),
        Availability = Read<PostAvailabilityAssessment>(model.AvailabilityJson)
    };

    public static PostParserTaskSearchInput ToDomainModel(this PostParserTaskSearchInputModel model) => new()
    {
        PageIndex = model.PageIndex,
        PageSize = model.PageSize,
        Keyword = model.Keyword,
        Status = model.Status,
        ReasonCode = model.ReasonCode
    };

    /// <summary>
    /// A null result node becomes a null string, and a null Results dictionary stays null.
    /// </summary>
    public static PostParserTaskViewModel ToViewModel(this PostParserTask task) => new()
    {
        Id = task.Id,
        Source = task.Source,
        Link = task.Link,
        Title = task.Title,
        ParsingState = task.ParsingState,
        Group = task.Group,
        AttentionReasons = task.AttentionReasons,
        CreatedAt = task.CreatedAt,
        ParsedAt = task.ParsedAt,
        Error = task.Error,
        Results = task.Results?.ToDictionary(r => r.Key, r => r.Value?.ToJsonString())
    };

    /// <summary>
    /// A null column gives default(T), which is null for the reference types read here. Malformed
    /// JSON throws JsonException.
    /// </summary>
    private static T? Read<T>(string? json) =>
        json == null ? default : JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web);
}
