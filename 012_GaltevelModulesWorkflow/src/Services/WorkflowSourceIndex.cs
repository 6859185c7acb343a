/*
 * Fills in source rows for workflow runs that have none, by deserializing each run's stored
 * payload into its trigger's payload type and converting it with WorkflowRunSourceDbModel.From.
 * EnsureIndexedAsync holds the cursor's gate for the whole pass. It reads runs past LastRunId in
 * ascending batches, saves each batch, then moves the cursor to that batch's highest id. Runs that
 * are skipped are still passed by the cursor, so later calls do not revisit them.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Galtevel.Modules.Workflow.Components;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Modules.Workflow.Services;

/// <summary>
/// Backfills source rows for workflow runs created before the source index existed, deriving
/// them from the trigger's source payload. Runs are processed in id-ordered batches behind a
/// shared cursor.
/// </summary>
public sealed class WorkflowSourceIndex<TDbContext>
    where TDbContext : DbContext
{
    private readonly TDbContext _db;
    private readonly IWorkflowTriggerRegistry _triggers;
    private readonly WorkflowSourceIndexCursor _cursor;

    public WorkflowSourceIndex(
        TDbContext db, IWorkflowTriggerRegistry triggers, WorkflowSourceIndexCursor cursor)
    {
        _db = db;
        _triggers = triggers;
        _cursor = cursor;
    }

    public async Task EnsureIndexedAsync(CancellationToken ct)
    {
        // Waiting on the gate keeps two callers from reading and advancing LastRunId at the same
        // time.
        await _cursor.Gate.WaitAsync(ct);
        try
        {
            // With 250 per batch, 600 pending runs take rounds of 250, 250 and 100, and a fourth,
            // empty query ends the loop.
            const int batchSize = 250;
            while (true)
            {
                var batch = await _db.Set<WorkflowRunDbModel>()
                        .Where(r => r.Id > _cursor.LastRunId)
                        .OrderBy(r => r.Id)
                        .Take(batchSize)
                        .Include(r => r.Sources)
                        .ToListAsync(ct);
                if (batch.Count == 0)
                {
                    break;
                }

                // the plan snapshot's trigger kind wins; the definition's trigger kind
                // is the fallback for runs whose snapshot does not carry one.
                var definitionIds = batch.Select(r => r.WorkflowDefinitionId).Distinct().ToList();
                // Fetches only the definitions this batch references; an id missing from the table
                // gives a null kind from GetValueOrDefault.
                var fallbackKinds = await _db.Set<WorkflowDefinitionDbModel>().AsNoTracking()
                        .Where(d => definitionIds.Contains(d.Id))
                        .ToDictionaryAsync(d => d.Id, d => d.TriggerKind, ct);

                foreach (var run in batch.Where(r => r.Sources.Count == 0 && r.PayloadJson != null))
                {
                    try
                    {
                        var triggerKind = WorkflowRunPlans.Read(run.PlanSnapshotJson)?.TriggerKind
                                          ?? fallbackKinds.GetValueOrDefault(run.WorkflowDefinitionId);
                        if (triggerKind == null || !_triggers.TryGet(triggerKind, out var trigger) ||
                            !typeof(IWorkflowSourcePayload).IsAssignableFrom(trigger.PayloadType))
                        {
                            continue;
                        }
                        using var doc = JsonDocument.Parse(run.PayloadJson);
                        // A payload that is not a JSON object, or that repeats a property name
                        // differing only in case, such as "Url" and "url", is skipped.
                        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                            doc.RootElement.EnumerateObject()
                                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                                .Any(g => g.Count() > 1))
                        {
                            continue;
                        }
                        if (JsonSerializer.Deserialize(run.PayloadJson, trigger.PayloadType,
                                WorkflowJson.Options) is { } payload)
                        {
                            run.Sources = WorkflowRunSourceDbModel.From(payload);
                        }
                    }
                    catch (Exception e) when (e is JsonException or NotSupportedException
                        or ArgumentException or InvalidDataException)
                    {
                        // one corrupt payload must not stall the whole backfill
                    }
                }
                // Saving before moving the cursor means a failed save leaves LastRunId unchanged,
                // so the batch is read again on the next call.
                await _db.SaveChangesAsync(ct);
                _cursor.LastRunId = batch[^1].Id;
            }
        }
        finally
        {
            // Released in finally so that cancellation or an unhandled exception does not leave
            // the gate held.
            _cursor.Gate.Release();
        }
    }
}
