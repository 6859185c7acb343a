using Galtevel.Abstractions.Models.Domain.Constants;

namespace Galtevel.Abstractions.Components.Platform;

/// <summary>Reaches one platform resources come from; registered keyed by its source.</summary>
public interface IPlatformConnector
{
    ResourceSource Source { get; }
}

public interface IPlatformConnectorRegistry
{
    IReadOnlyCollection<ResourceSource> Sources { get; }
    IPlatformConnector? Get(ResourceSource source);
}
