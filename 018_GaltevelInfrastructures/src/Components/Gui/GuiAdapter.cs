using System.Diagnostics;

namespace Galtevel.Infrastructures.Components.Gui;

/// <summary>The host's user interface: a local desktop (<see cref="GuiAdapter"/>) or none.</summary>
public interface IGuiAdapter
{
}

/// <summary>The adapter of a host that runs on the user's desktop.</summary>
public class GuiAdapter : IGuiAdapter
{
}

/// <summary>Opens a platform's client for a URL on the local desktop.</summary>
public interface IPlatformClientLauncher
{
    bool IsAvailable { get; }
    void Open(string url);
}

/// <summary>Hands a URL or path to the operating system's shell.</summary>
public static class OsShell
{
    /// <summary>Opens the target with its default application; in the background, the caller's window keeps focus where the platform allows.</summary>
    public static void Open(string target, bool background)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(target) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { target } };
        if (background && OperatingSystem.IsMacOS()) start.ArgumentList.Insert(0, "-g");
        Process.Start(start)?.Dispose();
    }
}
