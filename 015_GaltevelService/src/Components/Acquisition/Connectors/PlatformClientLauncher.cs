using System;
using Galtevel.Infrastructures.Components.Gui;
using Galtevel.Infrastructures.Components.App;

namespace Galtevel.Service.Components.Acquisition.Connectors;

/// <summary>
/// Opens a platform client URL through the operating system shell on a local-GUI host.
/// </summary>
public sealed class PlatformClientLauncher : IPlatformClientLauncher
{
    private readonly IGuiAdapter _gui;

    public PlatformClientLauncher(IGuiAdapter gui) => _gui = gui;

    /// <summary>
    /// Only the concrete GuiAdapter counts as a local desktop host. Any other adapter makes Open
    /// throw.
    /// </summary>
    public bool IsAvailable => _gui is GuiAdapter;

    public void Open(string url)
    {
        if (!IsAvailable)
            throw new InvalidOperationException("This host cannot launch a local desktop application.");
        OsShell.Open(url, background: false);
    }
}
