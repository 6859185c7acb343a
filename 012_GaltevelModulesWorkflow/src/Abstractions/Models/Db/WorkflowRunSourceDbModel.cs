/*
 * Stores each distinct source reference of a workflow run as its own row and turns rows back into
 * WorkflowSourceRef values. From checks every reference against the column limits, so one invalid
 * reference throws for the whole payload.
 */
using System.ComponentModel.DataAnnotations;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.Modules.Workflow.Abstractions.Models.Db;

/// <summary>
/// One row per <see cref="WorkflowSourceRef"/> attached to a run.
/// </summary>
public sealed record WorkflowRunSourceDbModel
{
  [Key]
  public int Id { get; set; }
  public int WorkflowRunId { get; set; }
  [MaxLength(100)]
  public required string Module { get; set; }
  [MaxLength(100)]
  public required string EntityKind { get; set; }
  [MaxLength(500)]
  public required string EntityId { get; set; }
  [MaxLength(100)]
  public string Revision { get; set; } = "";
  [MaxLength(500)]
  public string ResultKey { get; set; } = "";

  public WorkflowSourceRef ToSourceRef() => new(Module, EntityKind, EntityId, Revision, ResultKey);

  /// <summary>
  /// Build the per-run source rows from a payload object. Returns an empty list for payload types
  /// that don't implement <see cref="IWorkflowSourcePayload"/>.
  /// </summary>
  public static List<WorkflowRunSourceDbModel> From(object? payload)
  {
    // Payloads that don't implement the interface produce no rows.
    if (payload is not IWorkflowSourcePayload sp)
      return [];

    // Distinct uses WorkflowSourceRef's equality, so equal references yield a single row.
    return sp.SourceRefs
      .Distinct()
      .Select(s =>
      {
        // Limits match the MaxLength attributes; a null Revision or ResultKey passes, since the
        // lifted comparison is false.
        if (string.IsNullOrWhiteSpace(s.Module) || s.Module.Length > 100 ||
            string.IsNullOrWhiteSpace(s.EntityKind) || s.EntityKind.Length > 100 ||
            string.IsNullOrWhiteSpace(s.EntityId) || s.EntityId.Length > 500 ||
            (s.Revision?.Length > 100) || (s.ResultKey?.Length > 500))
          throw new System.ArgumentException("Invalid workflow source reference.");

        // Null Revision or ResultKey becomes "", matching the property defaults.
        return new WorkflowRunSourceDbModel
        {
          Module = s.Module,
          EntityKind = s.EntityKind,
          EntityId = s.EntityId,
          Revision = s.Revision ?? "",
          ResultKey = s.ResultKey ?? ""
        };
      })
      .ToList();
  }
}
