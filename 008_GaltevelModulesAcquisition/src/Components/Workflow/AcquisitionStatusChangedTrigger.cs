/*
 * Decides whether an acquisition status-change payload fires a reactive workflow, then passes that
 * payload on as the workflow's only item. Matches checks the payload type and then an optional
 * JSON list of status codes. Output items use the status-change item type string.
 */
using System.Text.Json;
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Acquisition.Components.Workflow;

public class AcquisitionStatusChangedTrigger : IWorkflowTrigger
{
    /// <summary>
    /// Web defaults bind property names case-insensitively, so a filter written as
    /// {"statuses":[...]} fills Statuses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string Kind => "acquisition.statusChanged";

    public string DisplayName => "Acquisition status changed";

    public WorkflowActivationMode ActivationMode => WorkflowActivationMode.ReActive;

    public string SourceModule => "acquisition";

    public string Description =>
        "When an acquisition task is created or its state changes, enabled workflows matching the configured states receive its resource, status and task details. This reacts to progress; it does not choose or start an acquisition recipe.";

    public string? DescriptionKey => "workflow.trigger.acquisitionStatusChanged.description";

    public Type PayloadType => typeof(AcquisitionStatusChangedPayload);

    public bool Matches(object payload, string? triggerFilterJson)
    {
        if (payload is not AcquisitionStatusChangedPayload p)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(triggerFilterJson))
        {
            return true;
        }

        // Malformed filter JSON makes the deserializer throw, so the exception escapes Matches.
        var filter = JsonSerializer.Deserialize<Filter>(triggerFilterJson, Json);
        // A JSON null filter or a missing or empty statuses list means no restriction, so every
        // status matches.
        if (filter?.Statuses is not { Length: > 0 } statuses)
        {
            return true;
        }

        // Compares the status's integer value: a filter of [2, 5] matches a payload whose Status
        // casts to 5.
        return statuses.Contains((int)p.Status);
    }

    public IReadOnlyList<object> ExtractItems(object payload)
    {
        // Other payload types yield no items instead of throwing.
        return payload is AcquisitionStatusChangedPayload p ? [p] : Array.Empty<object>();
    }

    public string ResolveOutputItemType(string? triggerFilterJson)
    {
        return "item.acquisition.statusChange";
    }

    private record Filter
    {
        public int[]? Statuses { get; init; }
    }
}
