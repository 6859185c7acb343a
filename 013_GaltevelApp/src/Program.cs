using Galtevel.Abstractions.Components.App;
using Galtevel.Abstractions.Components.Telemetry;
using Galtevel.Infrastructures.Components.App;
using Galtevel.Infrastructures.Components.App.Profiles;
using Galtevel.Service;

namespace Galtevel.App;

public sealed class Program
{
    public static void Main(string[] args)
    {
        var registry = DesktopProfileRegistry.ForCurrentUser();
        args = new DesktopStartupProfile(registry).Apply(args, AppDataLocator.EnvironmentDirectory);
        if (DesktopProfileSelection.ParseId(args) is { } profileId)
        {
            DesktopProfileSelection.CurrentId = profileId;
            AppDataLocator.ProfileAnchorDirectory = registry.Get(profileId).AnchorDirectory;
        }

        var dataDirectory = AppDataLocator.ResolveEffectiveDataDirectory();
        Directory.CreateDirectory(dataDirectory);
        // Held while the program runs: a second instance on the same data directory fails here,
        // and the workspace list reads the lock to tell which workspaces are running.
        using var instanceLock = new FileStream(Path.Combine(dataDirectory, ".galtevel.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

        var builder = WebApplication.CreateBuilder(args);
        GaltevelStartup.ConfigureServices(builder.Services, dataDirectory);
        builder.Services.AddSingleton<IDesktopProfileService, DesktopProfileService>();
        builder.Services.AddSingleton<IDesktopAnalyticsContextProvider, DesktopAnalyticsContextProvider>();

        var app = builder.Build();
        GaltevelStartup.Configure(app);
        // Released as soon as the host has stopped, so a new start on this directory never waits
        // for this Main to return.
        app.Lifetime.ApplicationStopped.Register(instanceLock.Dispose);
        app.Run();
    }
}
