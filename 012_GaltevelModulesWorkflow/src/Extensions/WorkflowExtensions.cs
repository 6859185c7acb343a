/*
 * Maps stored definition and activity rows to the domain model, expanding the JSON columns into
 * parameter and binding lists with the shared workflow JSON options.
 */
using System.Text.Json;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.Modules.Workflow.Extensions;

public static class WorkflowExtensions
{
    /// <summary>A stored definition with its activities, in step order.</summary>
    public static WorkflowDefinition ToDomainModel(WorkflowDefinitionDbModel definition, IEnumerable<WorkflowActivityDbModel> activities) =>
        new()
        {
            Id = definition.Id,
            Name = definition.Name,
            Description = definition.Description,
            TriggerKind = definition.TriggerKind,
            TriggerFilterJson = definition.TriggerFilterJson,
            Enabled = definition.Enabled,
            State = definition.State,
            Parameters = Read<WorkflowParameterDefinition>(definition.ParametersJson),
            Activities = activities.OrderBy(a => a.Order).Select(a => new WorkflowActivity
            {
                Id = a.Id,
                WorkflowDefinitionId = a.WorkflowDefinitionId,
                Order = a.Order,
                NodeId = a.NodeId,
                Kind = a.Kind,
                Notes = a.Notes,
                ConfigJson = a.ConfigJson,
                OnItemError = a.OnItemError,
                ParameterBindings = Read<WorkflowParameterBinding>(a.ParameterBindingsJson),
            }).ToList(),
        };

    /// <summary>
    /// Null or empty text and a JSON null all give an empty list, so a null column and the text
    /// null read alike; malformed JSON throws JsonException.
    /// </summary>
    private static IReadOnlyList<T> Read<T>(string? json) =>
        string.IsNullOrEmpty(json) ? Array.Empty<T>() : JsonSerializer.Deserialize<T[]>(json, WorkflowJson.Options) ?? Array.Empty<T>();
}
