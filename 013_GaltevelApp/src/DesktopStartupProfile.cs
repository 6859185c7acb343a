/*
 * Remembers the desktop profile that was last used, and on a later start adds a --profile argument
 * for it when the command line names neither a profile nor a data directory. Record writes the
 * profile id and the registry's current default id as a small JSON file in the registry root.
 * Apply reuses that choice only while the default id is unchanged and the profile still qualifies.
 * A missing, unreadable, oversized or malformed file counts as no saved preference.
 */
using Galtevel.Infrastructures.Components.App;
using Galtevel.Infrastructures.Components.App.Profiles;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Galtevel.App;

internal sealed class DesktopStartupProfile
{
    private readonly DesktopProfileRegistry _registry;

    public DesktopStartupProfile(DesktopProfileRegistry registry)
    {
        _registry = registry;
    }

    private string PreferencePath => Path.Combine(_registry.RootDirectory, "startup-profile.json");

    internal string[] Apply(string[] args, string? dataDirectoryOverride)
    {
        // A profile or data directory given on the command line takes precedence, so args are
        // returned unchanged.
        if (DesktopProfileSelection.ParseId(args) is not null || !string.IsNullOrWhiteSpace(dataDirectoryOverride))
        {
            return args;
        }

        var selection = Read();
        if (selection is null)
        {
            return args;
        }

        var catalog = _registry.Read();
        // A choice saved while a different default id was current is ignored.
        if (selection.DefaultId != catalog.DefaultId)
        {
            return args;
        }

        var profile = catalog.Profiles.FirstOrDefault(p => p.Id == selection.ProfileId);
        // A profile that requires setup is kept even without a data directory; any other profile
        // is skipped if its resolved data directory no longer exists.
        if (profile is null || (!profile.RequiresSetup && !Directory.Exists(AppDataLocator.ResolveEffectiveDataDirectory(profile.AnchorDirectory))))
        {
            return args;
        }

        return args.Append($"--profile={profile.Id}").ToArray();
    }

    internal void Record(string profileId)
    {
        try
        {
            var selection = new Selection(profileId, _registry.Read().DefaultId);
            // Records compare by value, so an identical stored choice skips the write.
            if (Read() == selection)
            {
                return;
            }

            var path = PreferencePath;
            // Writing to a uniquely named temp file and then moving it over the target means
            // readers never see a half-written preference file.
            var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                var options = new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write
                };
                if (!OperatingSystem.IsWindows())
                {
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                }

                using (var file = new FileStream(temporaryPath, options))
                {
                    JsonSerializer.Serialize(file, selection);
                }
                File.Move(temporaryPath, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temp file is already gone, and File.Delete does not
                // throw for a missing file; after a failure this removes the leftover.
                File.Delete(temporaryPath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine($"Could not remember the desktop workspace: {exception.Message}");
        }
    }

    private Selection? Read()
    {
        try
        {
            using var file = new FileStream(
                PreferencePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            // Files larger than 256 bytes are treated as no preference without being parsed.
            return file.Length <= 256
                ? JsonSerializer.Deserialize<Selection>(file)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private sealed record Selection(string ProfileId, string DefaultId);
}
