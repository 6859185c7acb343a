namespace Galtevel.RenviRix.Business.Components.Dependency.Exceptions;

/// <summary>A dependent component a job needs is not installed, or not usable as installed.</summary>
public class DependencyNotInstalledException(string keyInLocalizer, string displayName, string message, string componentId)
    : Exception(message)
{
    public string KeyInLocalizer { get; } = keyInLocalizer;
    public string DisplayName { get; } = displayName;
    public string ComponentId { get; } = componentId;
}
