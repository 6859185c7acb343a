using System.Text.Json;

namespace Galtevel.Modules.Workflow.Abstractions.Components;

/// <summary>Serializer settings of the workflow's stored JSON (plans, payloads, outputs).</summary>
public static class WorkflowJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
