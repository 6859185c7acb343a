/*
 * Turns a workflow definition into a frozen run plan, stores it as bounded JSON, and rebuilds a
 * runnable definition from it. Capture and Serialize produce the saved text, while Read and
 * ToDefinition reverse that. LoadAsync joins these for a run: it prefers the saved plan and falls
 * back to the database template only when the run has none. Every path that goes in or out passes
 * through Validate, so an unbounded or malformed plan is never written or returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Modules.Workflow.Abstractions.Components; using Galtevel.Modules.Workflow.Abstractions.Models;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Galtevel.Modules.Workflow.Extensions;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Modules.Workflow.Components;

/// <summary>Attempt-owned plan codec.</summary>
public static class WorkflowRunPlans
{
    /// <summary>
    /// This caps the serialized JSON length in UTF-16 characters, not bytes. Serialize and Read
    /// both check it.
    /// </summary>
    private const int MaximumCharacters = 8 * 1024 * 1024;

    /// <summary>
    /// Activities are copied in ascending Order. An activity with a null NodeId gets a stable
    /// fallback id, so Id 7 becomes "activity:7". A definition whose Id is not positive keeps no
    /// template link.
    /// </summary>
    public static WorkflowRunPlan Capture(WorkflowDefinition definition)
    {
        return new WorkflowRunPlan
        {
            Name = definition.Name,
            TriggerKind = definition.TriggerKind,
            Parameters = definition.Parameters,
            ParameterSnapshot = definition.ParameterSnapshot,
            TriggerFilterJson = definition.TriggerFilterJson,
            TemplateDefinitionId = definition.Id > 0 ? definition.Id : null,
            Nodes = definition.Activities.OrderBy(a => a.Order).Select(a => new WorkflowRunPlanNode
            {
                NodeId = a.NodeId ?? "activity:" + a.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Kind = a.Kind,
                ConfigJson = a.ConfigJson,
                Notes = a.Notes,
                OnItemError = a.OnItemError,
                ParameterBindings = a.ParameterBindings,
            }).ToArray(),
        };
    }

    public static string Serialize(WorkflowRunPlan plan)
    {
        // The plan is validated before serializing, so a bad plan fails with ArgumentException
        // before any JSON is built.
        Validate(plan);
        var json = JsonSerializer.Serialize(plan, WorkflowJson.Options);
        if (json.Length > MaximumCharacters) throw new ArgumentException("The execution plan is too large.");
        return json;
    }

    public static WorkflowRunPlan? Read(string? json)
    {
        if (json == null) return null;
        // The length is checked before parsing, so an oversized payload is never deserialized.
        if (json.Length > MaximumCharacters) throw new InvalidDataException("The saved execution plan is too large.");
        try
        {
            // The InvalidDataException for a JSON null is not matched by the catch filter below.
            // It therefore reaches the caller unwrapped.
            var plan = JsonSerializer.Deserialize<WorkflowRunPlan>(json, WorkflowJson.Options)
                ?? throw new InvalidDataException("The saved execution plan is empty.");
            Validate(plan);
            return plan;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            throw new InvalidDataException("The saved execution plan is invalid or unsupported.", ex);
        }
    }

    public static WorkflowDefinition ToDefinition(WorkflowRunPlan plan)
    {
        Validate(plan);
        // A plan with no template link yields definition and activity ids of 0.
        var definitionId = plan.TemplateDefinitionId ?? 0;
        return new WorkflowDefinition
        {
            Id = definitionId,
            Name = plan.Name,
            TriggerKind = plan.TriggerKind,
            TriggerFilterJson = plan.TriggerFilterJson,
            Enabled = true,
            Parameters = plan.Parameters,
            ParameterSnapshot = plan.ParameterSnapshot,
            Activities = plan.Nodes.Select((node, order) => new WorkflowActivity
            {
                WorkflowDefinitionId = definitionId,
                Order = order,
                NodeId = node.NodeId,
                Kind = node.Kind,
                Notes = node.Notes,
                ConfigJson = node.ConfigJson,
                OnItemError = node.OnItemError,
                ParameterBindings = node.ParameterBindings,
            }).ToList(),
        };
    }

    /// <summary>Reads the frozen plan; the template is only a fallback for legacy runs without a saved plan.</summary>
    public static async Task<WorkflowDefinition> LoadAsync<TDbContext>(TDbContext db, WorkflowRunDbModel run, CancellationToken ct = default)
        where TDbContext : DbContext
    {
        var frozen = Read(run.PlanSnapshotJson);
        if (frozen != null)
        {
            // A plan that declares parameters or has any node bindings must carry resolved values.
            // Otherwise the attempt is refused rather than run without them.
            if (frozen.ParameterSnapshot == null && (frozen.Parameters.Count > 0 || frozen.Nodes.Any(n => n.ParameterBindings.Count > 0)))
                throw new InvalidDataException("This attempt has no resolved invocation parameters. Start a new invocation with the required values.");
            return ToDefinition(frozen);
        }
        // Legacy path for runs saved without a plan. The template is read untracked, so the
        // returned definition is detached from the context.
        var definition = await db.Set<WorkflowDefinitionDbModel>().AsNoTracking().FirstOrDefaultAsync(d => d.Id == run.WorkflowDefinitionId, ct)
            ?? throw new InvalidOperationException($"Workflow #{run.WorkflowDefinitionId} not found; this legacy run has no saved execution plan.");
        var model = await db.Set<WorkflowActivityDbModel>().AsNoTracking().Where(a => a.WorkflowDefinitionId == definition.Id).ToListAsync(ct);
        var domain = WorkflowExtensions.ToDomainModel(definition, model);
        // Legacy runs have no resolved parameter values. Declared parameters and every activity's
        // bindings are therefore cleared before returning.
        return domain with
        {
            Parameters = Array.Empty<WorkflowParameterDefinition>(),
            Activities = domain.Activities.Select(a => a with { ParameterBindings = Array.Empty<WorkflowParameterBinding>() }).ToList(),
        };
    }

    private static void Validate(WorkflowRunPlan plan)
    {
        // Only version 1 is accepted. A null TemplateDefinitionId or TriggerFilterJson passes, but
        // a link of 0 or below fails.
        if (plan.Version != 1 || string.IsNullOrWhiteSpace(plan.Name) || plan.Name.Length > 512
            || string.IsNullOrWhiteSpace(plan.TriggerKind) || plan.TriggerKind.Length > 128
            || plan.TemplateDefinitionId is <= 0
            || plan.TriggerFilterJson?.Length > 256 * 1024 || plan.Nodes == null || plan.Nodes.Count > 256)
            throw new ArgumentException("Provide a supported, bounded workflow execution plan.");
        // Ordinal comparison makes ids that differ only by case distinct. A repeated id makes Add
        // return false and fails validation.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in plan.Nodes)
        {
            // Notes may be null, but ConfigJson may not. NodeIds containing control characters are
            // rejected.
            if (node == null || string.IsNullOrWhiteSpace(node.NodeId) || node.NodeId.Length > 128
                || node.NodeId.Any(char.IsControl) || !ids.Add(node.NodeId)
                || string.IsNullOrWhiteSpace(node.Kind) || node.Kind.Length > 128
                || node.ConfigJson == null || node.ConfigJson.Length > 256 * 1024
                || node.Notes?.Length > 8192 || !Enum.IsDefined(node.OnItemError))
                throw new ArgumentException("Execution nodes require unique stable ids and valid, bounded configuration.");
        }

        // The contract check runs last, so it only sees plans that passed the bounds above.
        WorkflowInvocationResolver.ValidateContract(plan);
    }
}
