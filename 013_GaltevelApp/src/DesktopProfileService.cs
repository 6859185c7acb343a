/*
 * Serves the desktop workspace operations by delegating storage to the current user's profile
 * registry and turning each profile into a view. Each view reports its resolved data directory,
 * and whether it is the running workspace, the default, held by another process through lock
 * files, or available. Opening a profile either activates the already-running instance when it is
 * current, or asks the setup coordinator connection for a workspace switch. Removing a profile is
 * refused while that profile counts as running.
 */
using Galtevel.Abstractions.Components.App;
using Galtevel.Infrastructures.Components.App;
using Galtevel.Infrastructures.Components.App.Profiles;
using Galtevel.Infrastructures.Components.App.SingleInstance;
using Galtevel.Service.Components.ServerData;

namespace Galtevel.App;

internal sealed class DesktopProfileService : IDesktopProfileService
{
    readonly DesktopProfileRegistry _registry = DesktopProfileRegistry.ForCurrentUser();
    /// <summary>
    /// Resolved again on each access rather than cached.
    /// </summary>
    string CurrentDirectory => AppDataLocator.ResolveEffectiveDataDirectory();

    public DesktopProfilesView Get()
    {
        var state = _registry.Read();
        return new(true, DesktopProfileSelection.CurrentId,
            AppDataLocator.IsEnvironmentOverride, CurrentDirectory,
            [.. state.Profiles.Select(p => View(p, state.DefaultId))]);
    }

    public DesktopProfileView Add(DesktopProfileAddInput input)
    {
        var profile = _registry.Add(input.Name, input.Directory, input.Create);
        return View(profile, _registry.Read().DefaultId);
    }

    public DesktopProfileView Update(string id, DesktopProfileUpdateInput input)
    {
        var profile = _registry.Update(id, input.Name, input.MakeDefault);
        // The startup profile is recorded only when the update makes this profile the default.
        if (input.MakeDefault) new DesktopStartupProfile(_registry).Record(id);
        return View(profile, _registry.Read().DefaultId);
    }

    public void Remove(string id)
    {
        var profile = _registry.Get(id);
        // An empty default id is passed because only the running flag is read here.
        if (View(profile, "").IsRunning)
            throw new InvalidOperationException("Close this workspace before removing its registration. Its data will remain untouched.");
        _registry.Remove(id, DesktopProfileSelection.CurrentId);
    }

    public async Task<bool> OpenAsync(string id, bool closeCurrent)
    {
        var profile = _registry.Get(id);
        var view = View(profile, _registry.Read().DefaultId);
        if (!view.IsAvailable)
            throw new DirectoryNotFoundException("Reconnect this workspace's storage before opening it.");
        // The current workspace is brought forward rather than switched to, and false tells the
        // caller no switch happened.
        if (view.IsCurrent)
        {
            await DesktopSetupBootstrap.TryActivateExistingAsync([], profile.AnchorDirectory, null);
            return false;
        }

        // The switch is requested with false here; CompleteOpenAsync sends the same request with
        // true later, and does nothing when no connection exists.
        await (SetupChildConnection.Current ?? throw new InvalidOperationException("The desktop workspace coordinator is unavailable."))
            .RequestWorkspaceSwitchAsync(id, false);
        return true;
    }

    public async Task CompleteOpenAsync(string id)
    {
        if (SetupChildConnection.Current is { } connection)
            await connection.RequestWorkspaceSwitchAsync(id, true);
    }

    DesktopProfileView View(DesktopProfile profile, string defaultId)
    {
        var directory = AppDataLocator.ResolveEffectiveDataDirectory(profile.AnchorDirectory);
        // Both paths are normalised so that different spellings of the same directory still
        // compare equal.
        var current = DataDirectoryIdentity.Normalize(directory) == DataDirectoryIdentity.Normalize(CurrentDirectory);
        return new(profile.Id, profile.Name, directory, current, profile.Id == defaultId,
            current || IsLocked(Path.Combine(profile.AnchorDirectory, ".galtevel-setup-process.lock")) || IsLocked(Path.Combine(directory, ".galtevel.lock")),
            Directory.Exists(directory) || profile.RequiresSetup);
    }

    static bool IsLocked(string file)
    {
        // A sharing violation (IOException) means another process holds the file. A missing file
        // or folder, or denied access, counts as unlocked. The more specific catches must stay
        // above IOException, since FileNotFoundException and DirectoryNotFoundException derive
        // from it.
        try { using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); return false; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
