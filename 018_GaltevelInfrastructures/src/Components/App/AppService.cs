using System.Reflection;

namespace Galtevel.Infrastructures.Components.App;

public enum AppRuntimeMode
{
    Desktop,
    Headless
}

/// <summary>The running program's version, mode and the folders it keeps its data in.</summary>
public sealed class AppService(string appDataDirectory)
{
    public static Version CoreVersion { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(AppService).Assembly).GetName().Version ?? new Version(0, 0);

    /// <summary>How the program was started; the desktop app is the start of this program.</summary>
    public static AppRuntimeMode RuntimeMode { get; set; } = AppRuntimeMode.Desktop;

    public string AppDataDirectory { get; } = appDataDirectory;

    public string ComponentsPath => Path.Combine(AppDataDirectory, "components");
}
