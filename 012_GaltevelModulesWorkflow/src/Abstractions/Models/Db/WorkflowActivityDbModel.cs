/*
 * Row fields mirror the domain activity, with the parameter bindings held as one JSON string.
 */
using System.ComponentModel.DataAnnotations;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Workflow.Abstractions.Models.Db;

/// <summary>One step of a stored workflow definition.</summary>
public sealed record WorkflowActivityDbModel
{
    [Key]
    public int Id { get; set; }
    public int WorkflowDefinitionId { get; set; }
    /// <summary>
    /// Position within the definition; Add writes 0-based list positions, and the mapping sorts
    /// activities by this value.
    /// </summary>
    public int Order { get; set; }
    public string? NodeId { get; set; }
    public string Kind { get; set; } = "";
    public string? Notes { get; set; }
    /// <summary>
    /// An empty JSON object by default, so a step without configuration still holds valid JSON.
    /// </summary>
    public string ConfigJson { get; set; } = "{}";
    public WorkflowActivityErrorBehavior OnItemError { get; set; }
    public string? ParameterBindingsJson { get; set; }
}
