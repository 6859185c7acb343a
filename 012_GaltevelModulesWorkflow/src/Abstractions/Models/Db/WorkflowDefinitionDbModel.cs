/*
 * Definition row without its activities; ParametersJson is left null by Add when there are no
 * parameters, and reading turns null into an empty list.
 */
using System.ComponentModel.DataAnnotations;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Workflow.Abstractions.Models.Db;

/// <summary>A stored workflow definition; its activities are rows of <see cref="WorkflowActivityDbModel"/>.</summary>
public sealed record WorkflowDefinitionDbModel
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>
    /// A publish starts a run only when this equals the published trigger kind and Enabled is true.
    /// </summary>
    public string TriggerKind { get; set; } = "";
    public string? TriggerFilterJson { get; set; }
    public bool Enabled { get; set; }
    public WorkflowState State { get; set; }
    public string? ParametersJson { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
