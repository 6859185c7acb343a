namespace Galtevel.Abstractions.Components.App;

/// <summary>
/// The desktop workspaces (registered data directories) of this user; served by the desktop host.
/// </summary>
public interface IDesktopProfileService
{
    DesktopProfilesView Get();
    DesktopProfileView Add(DesktopProfileAddInput input);
    DesktopProfileView Update(string id, DesktopProfileUpdateInput input);
    void Remove(string id);

    /// <summary>Returns true when a switch to another workspace was started.</summary>
    Task<bool> OpenAsync(string id, bool closeCurrent);

    Task CompleteOpenAsync(string id);
}

public sealed record DesktopProfilesView(
    bool IsSupported,
    string? CurrentId,
    bool IsEnvironmentOverride,
    string? CurrentDirectory,
    IReadOnlyList<DesktopProfileView> Profiles);

public sealed record DesktopProfileView(
    string Id,
    string Name,
    string Directory,
    bool IsCurrent,
    bool IsDefault,
    bool IsRunning,
    bool IsAvailable);

public sealed record DesktopProfileAddInput(string Name, string Directory, bool Create);

public sealed record DesktopProfileUpdateInput(string? Name, bool MakeDefault);

public sealed record DesktopProfileOpenInput(bool CloseCurrent);
