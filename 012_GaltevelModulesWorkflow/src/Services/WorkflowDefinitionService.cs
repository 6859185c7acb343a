using System.Text.Json;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.Input;
using Galtevel.Modules.Workflow.Abstractions.Services;
using Galtevel.Modules.Workflow.Extensions;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Modules.Workflow.Services;

/// <summary>Workflow definitions kept in the WorkflowDefinitions and WorkflowActivities tables.</summary>
public sealed class WorkflowDefinitionService<TDbContext>(TDbContext db) : IWorkflowDefinitionService
    where TDbContext : DbContext
{
    /// <summary>
    /// Two queries rather than one per definition: all activities load at once and a lookup groups
    /// them, which gives an empty group to a definition that has none.
    /// </summary>
    public async Task<List<WorkflowDefinition>> GetAll()
    {
        var definitions = await db.Set<WorkflowDefinitionDbModel>().AsNoTracking().OrderBy(d => d.Id).ToListAsync();
        var activities = (await db.Set<WorkflowActivityDbModel>().AsNoTracking().ToListAsync()).ToLookup(a => a.WorkflowDefinitionId);
        return definitions.Select(d => WorkflowExtensions.ToDomainModel(d, activities[d.Id])).ToList();
    }

    /// <summary>
    /// A missing id returns null before the activity query runs.
    /// </summary>
    public async Task<WorkflowDefinition?> Get(int id)
    {
        var definition = await db.Set<WorkflowDefinitionDbModel>().AsNoTracking().FirstOrDefaultAsync(d => d.Id == id);
        if (definition == null) return null;
        var activities = await db.Set<WorkflowActivityDbModel>().AsNoTracking().Where(a => a.WorkflowDefinitionId == id).ToListAsync();
        return WorkflowExtensions.ToDomainModel(definition, activities);
    }

    public async Task<WorkflowDefinition> Add(WorkflowDefinitionDetailAddInputModel model)
    {
        // One timestamp serves both CreatedAt and UpdatedAt, so a new definition shows them equal;
        // zero parameters are stored as null.
        var now = DateTime.Now;
        var definition = new WorkflowDefinitionDbModel
        {
            Name = model.Name,
            Description = model.Description,
            TriggerKind = model.TriggerKind,
            TriggerFilterJson = model.TriggerFilterJson,
            Enabled = model.Enabled,
            State = model.State,
            ParametersJson = model.Parameters.Count == 0 ? null : JsonSerializer.Serialize(model.Parameters, WorkflowJson.Options),
            CreatedAt = now,
            UpdatedAt = now,
        };
        db.Add(definition);
        // This save assigns definition.Id, which the activity rows need as their
        // WorkflowDefinitionId; a failure in the second save leaves the definition stored without
        // activities.
        await db.SaveChangesAsync();
        // Order is the 0-based list position; NodeId falls back to node- plus position+1, e.g. the
        // first entry without one gets node-1.
        var activities = model.Activities.Select((a, order) => new WorkflowActivityDbModel
        {
            WorkflowDefinitionId = definition.Id,
            Order = order,
            NodeId = a.NodeId ?? $"node-{order + 1}",
            Kind = a.Kind,
            Notes = a.Notes,
            ConfigJson = a.ConfigJson,
            OnItemError = a.OnItemError,
            ParameterBindingsJson = a.ParameterBindings.Count == 0 ? null : JsonSerializer.Serialize(a.ParameterBindings, WorkflowJson.Options),
        }).ToList();
        db.AddRange(activities);
        await db.SaveChangesAsync();
        // Maps the rows just saved, so the result carries the generated Ids and the NodeId
        // fallbacks.
        return WorkflowExtensions.ToDomainModel(definition, activities);
    }
}
