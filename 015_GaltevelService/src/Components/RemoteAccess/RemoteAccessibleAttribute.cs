namespace Galtevel.Service.Components.RemoteAccess;

/// <summary>
/// Marks an action (or a controller) as callable from a remote device or not; PathParameters names
/// the parameters that carry a local path.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
public sealed class RemoteAccessibleAttribute(bool accessible = true) : Attribute
{
    public bool Accessible { get; } = accessible;
    public string[] PathParameters { get; set; } = [];
}
