namespace Galtevel.Service.Controllers;

/// <summary>
/// The device label, its library epoch, and whether an environment variable fixes the label.
/// </summary>
public sealed record ManagedDeviceNameView(string Name, string LibraryEpoch, bool EnvironmentControlled);

/// <summary>
/// A new label, checked against the name and library epoch the caller last read.
/// </summary>
public sealed record ManagedDeviceNameInput(string Name, string ExpectedName, string LibraryEpoch);
