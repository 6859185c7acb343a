namespace Galtevel.Abstractions.Components.Telemetry;

/// <summary>Records a product event with its properties for the actor who caused it.</summary>
public interface IProductTelemetry
{
    void Track(string eventName, IDictionary<string, object?> properties, TelemetryActor? actor);
}

/// <summary>Gives the actor of the current request or task, if any.</summary>
public interface ITelemetryActorAccessor
{
    TelemetryActor? CurrentActor { get; }
}

public record TelemetryActor(string Id, string Kind);
