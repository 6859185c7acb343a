/*
 * Declared parameters keep their default and allowed values as raw JSON elements; a binding pairs
 * a parameter key with a JSON Pointer into a step's configuration.
 */
using System.Text.Json;

namespace Galtevel.Modules.Workflow.Abstractions.Models.Domain;

/// <summary>One declared workflow parameter.</summary>
public sealed record WorkflowParameterDefinition
{
    public required string Key { get; init; }
    public required string Type { get; init; }
    public string? Format { get; init; }
    public string? Label { get; init; }
    public string? Description { get; init; }
    public bool Required { get; init; }
    public bool Sensitive { get; init; }
    public bool DisplayInRun { get; init; }
    /// <summary>
    /// Nullable JsonElement: null means no default, while a JSON null literal is a present element
    /// of kind Null.
    /// </summary>
    public JsonElement? DefaultValue { get; init; }
    public IReadOnlyList<JsonElement>? AllowedValues { get; init; }
}

/// <summary>Writes a parameter's value into a node's configuration at a JSON Pointer.</summary>
public sealed record WorkflowParameterBinding
{
    public required string ParameterKey { get; init; }
    /// <summary>
    /// A JSON Pointer such as /limit names the top-level limit property, and /a/0 names the first
    /// item of array a.
    /// </summary>
    public required string ConfigPath { get; init; }
}
