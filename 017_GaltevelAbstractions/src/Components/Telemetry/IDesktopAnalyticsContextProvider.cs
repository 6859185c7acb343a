namespace Galtevel.Abstractions.Components.Telemetry;

public interface IDesktopAnalyticsContextProvider
{
    DesktopAnalyticsContext Read();
}

/// <summary>The anonymous client id (null while tracking is off) and the app version.</summary>
public sealed record DesktopAnalyticsContext(string? ClientId, string Version, bool Enabled, string Platform);
