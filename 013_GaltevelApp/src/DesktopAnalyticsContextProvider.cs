/*
 * Supplies the analytics context, giving a stable anonymous client id only while the tracking
 * option is on. The id is read once from a file in the current user's profile root, or made as a
 * new GUID and written there, then cached in the instance. A lock serialises that first read or
 * creation. A file that is too long, unreadable or holds no valid GUID, or any I/O or access
 * error, gives a disabled context with no id, and the attempt repeats on the next call.
 */
using System.Text;
using Galtevel.Abstractions.Components.Telemetry;
using Galtevel.Infrastructures.Components.App;
using Galtevel.Infrastructures.Components.App.Profiles;
using Galtevel.Infrastructures.Components.Configurations.App;
using Bootstrap.Components.Configuration.Abstractions;
using Microsoft.Extensions.Options;

namespace Galtevel.App;

public sealed class DesktopAnalyticsContextProvider : IDesktopAnalyticsContextProvider
{
    private readonly string _directory;
    /// <summary>
    /// Evaluated on every Read, so turning the option off takes effect without rebuilding the
    /// provider.
    /// </summary>
    private readonly Func<bool> _enabled;
    private readonly string _version;
    private readonly object _gate = new();
    /// <summary>
    /// Stays null until a read or creation succeeds, so failed attempts are retried on later calls.
    /// </summary>
    private string? _id;

    public DesktopAnalyticsContextProvider(IBOptions<AppOptions> options) : this(
        DesktopProfileRegistry.ForCurrentUser().RootDirectory,
        () => options.Value.EnableAnonymousDataTracking,
        AppService.CoreVersion.ToString())
    {
    }

    public DesktopAnalyticsContextProvider(string directory, Func<bool> enabled, string version)
    {
        _directory = directory;
        _enabled = enabled;
        _version = version;
    }

    public DesktopAnalyticsContext Read()
    {
        if (!_enabled())
            return new DesktopAnalyticsContext(null, _version, false, "desktop_webview");

        // Two callers racing on first use would otherwise both try to create the id file.
        lock (_gate)
        {
            try
            {
                if (_id is null)
                {
                    var file = Path.Combine(_directory, "analytics-client-id");
                    if (File.Exists(file))
                    {
                        // A GUID in "D" form is 36 characters, so any file over 64 bytes cannot
                        // hold one and is rejected without being read or overwritten.
                        if (new FileInfo(file).Length > 64) return new(null, _version, false, "desktop_webview");
                        if (!Guid.TryParse(File.ReadAllText(file).Trim(), out var existing) ||
                            existing == Guid.Empty)
                            return new(null, _version, false, "desktop_webview");
                        _id = existing.ToString("D");
                    }
                    else
                    {
                        // On Unix, a newly created directory gets owner-only read, write and
                        // execute permissions.
                        if (OperatingSystem.IsWindows())
                            Directory.CreateDirectory(_directory);
                        else
                            Directory.CreateDirectory(_directory,
                                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

                        var created = Guid.NewGuid().ToString("D");
                        var options = new FileStreamOptions
                        {
                            Mode = FileMode.CreateNew,
                            Access = FileAccess.Write,
                            Share = FileShare.None
                        };
                        if (!OperatingSystem.IsWindows())
                            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                        using var stream = new FileStream(file, options);
                        // Written without a newline; the reader trims whitespace anyway.
                        stream.Write(Encoding.ASCII.GetBytes(created));
                        _id = created;
                    }
                }

                return new DesktopAnalyticsContext(_id, _version, true, "desktop_webview");
            }
            catch (IOException)
            {
                return new DesktopAnalyticsContext(null, _version, false, "desktop_webview");
            }
            catch (UnauthorizedAccessException)
            {
                return new DesktopAnalyticsContext(null, _version, false, "desktop_webview");
            }
        }
    }
}
