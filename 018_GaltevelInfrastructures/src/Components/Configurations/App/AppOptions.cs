/*
 * Options class with one flag, EnableAnonymousDataTracking, which is false unless configuration
 * sets it.
 */
namespace Galtevel.Infrastructures.Components.Configurations.App;

public sealed class AppOptions
{
    public bool EnableAnonymousDataTracking { get; set; }
}
