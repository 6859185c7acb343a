/*
 * Finds an existing MEGAcmd installation for the current operating system and returns its
 * directory and version, or null when none qualifies. On Linux only the managed copy under the
 * default directory counts, and only if MegaCmdRelease verifies its receipt. On Windows and macOS
 * a fixed list of folders is probed, and the first one that holds the expected executables at
 * version 2.7.0 or later wins. IO, access, JSON and XML failures are logged and yield null; other
 * exceptions, such as cancellation or an unsupported architecture from Select, reach the caller.
 */
using System.Diagnostics;
using System.Xml;
using System.Xml.Linq;
using Galtevel.RenviRix.Business.Components.Dependency.Discovery;
using Microsoft.Extensions.Logging;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.MegaCmd;

public sealed class MegaCmdDiscoverer(ILoggerFactory loggerFactory) : IDiscoverer
{
    public async Task<(string Path, string Version)?> Discover(string defaultDirectory, CancellationToken ct)
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                var asset = MegaCmdRelease.Select(DependentComponentPlatforms.CurrentArchitecture);
                var path = Path.Combine(defaultDirectory, asset.DirectoryName);
                // The version returned is the pinned constant, because VerifyInstallationAsync has
                // already required the receipt to record exactly that version.
                return await MegaCmdRelease.VerifyInstallationAsync(path, asset, ct) ? (path, MegaCmdRelease.Version) : null;
            }

            if (OperatingSystem.IsWindows())
            {
                // Candidates are tried in this order: the default directory, then the per-user
                // MEGAcmd folder, then each PATH entry. Blank entries and exact duplicates are
                // dropped.
                foreach (var candidate in
                         (new[] { defaultDirectory, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MEGAcmd") })
                         .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                         .Where(p => !string.IsNullOrWhiteSpace(p)).Distinct())
                {
                    ct.ThrowIfCancellationRequested();
                    // PATH entries may carry surrounding quotes, which would otherwise end up
                    // inside the combined file names.
                    var directory = candidate.Trim('"');
                    var server = Path.Combine(directory, "MEGAcmdServer.exe");
                    if (File.Exists(server) && File.Exists(Path.Combine(directory, "MEGAclient.exe")))
                    {
                        var version = FileVersionInfo.GetVersionInfo(server).ProductVersion!;
                        // For example, a product version of 2.6.9 is skipped and the loop
                        // continues, while 2.8.1 returns at once; a string that Version cannot
                        // parse is also skipped.
                        if (Version.TryParse(version, out var parsed) && parsed >= new Version(2, 7, 0))
                            return (directory, version);
                    }
                }
            }

            if (OperatingSystem.IsMacOS())
            {
                foreach (var root in new[] { Path.Combine(defaultDirectory, "MEGAcmd.app"), "/Applications/MEGAcmd.app" })
                {
                    var plist = Path.Combine(root, "Contents", "Info.plist");
                    var directory = Path.Combine(root, "Contents", "MacOS");
                    if (File.Exists(plist) && File.Exists(Path.Combine(directory, "mega-exec")) && File.Exists(Path.Combine(directory, "mega-cmd")))
                    {
                        using var reader = XmlReader.Create(plist, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = 65_536 });
                        // In a plist, a value is the element that follows its key element, so the
                        // version is read from the sibling node after the
                        // CFBundleShortVersionString key.
                        var version = XDocument.Load(reader).Descendants("key").FirstOrDefault(e => e.Value == "CFBundleShortVersionString")?.NextNode as XElement;
                        if (Version.TryParse(version?.Value, out var parsed) && parsed >= new Version(2, 7, 0))
                            return (directory, version!.Value);
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Newtonsoft.Json.JsonException or System.Xml.XmlException)
        {
            // The search ends here, even if later candidates were never tried.
            loggerFactory.CreateLogger<MegaCmdDiscoverer>().LogDebug(
                "Skipping unavailable MEGAcmd installation.");
        }
        return null;
    }
}
