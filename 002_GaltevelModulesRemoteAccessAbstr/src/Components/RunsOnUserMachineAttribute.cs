namespace Galtevel.Modules.RemoteAccess.Abstractions.Components;

/// <summary>
/// Marks an action that acts on the machine the program runs on (local folders, processes), with
/// the reason shown to a caller.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
public sealed class RunsOnUserMachineAttribute : Attribute
{
    public string? Reason { get; set; }
}
