/*
 * Keeps the user's workspaces in one JSON catalogue that is read again on every call and rewritten
 * whole on each change. Read falls back to a single default workspace whenever the file is
 * missing, cannot be parsed or has no profile list. Add, Update and Remove each read the
 * catalogue, build a changed copy and Write it while holding a static lock, so all registry
 * instances in one process take turns. Write goes through a temporary file.
 * DesktopProfileSelection reads the --profile argument when the process starts.
 */
using System.Text.Json;

namespace Galtevel.Infrastructures.Components.App.Profiles;

/// <summary>A registered workspace: a name and the anchor directory its data lives in.</summary>
public sealed record DesktopProfile(string Id, string Name, string AnchorDirectory, bool RequiresSetup = false);

public sealed record DesktopProfileCatalog(string DefaultId, IReadOnlyList<DesktopProfile> Profiles);

/// <summary>
/// The workspaces of the current user, kept in one catalogue file (profiles.json) under the
/// registry root. The root is GALTEVEL_PROFILES_DIR when set, else a folder under the user's local
/// application data. Until something is registered, the catalogue holds the default workspace.
/// </summary>
public sealed class DesktopProfileRegistry
{
    public const string EnvironmentVariable = "GALTEVEL_PROFILES_DIR";
    public const string DefaultProfileId = "default";
    /// <summary>
    /// The lock is static, so every instance in the process shares it, even instances with
    /// different roots. Monitor locks are reentrant, so Read and Get can take it again inside Add,
    /// Update and Remove.
    /// </summary>
    private static readonly object Gate = new();

    public DesktopProfileRegistry(string rootDirectory)
    {
        // A relative root is resolved against the current directory now, so a later change of
        // working directory does not move the catalogue.
        RootDirectory = Path.GetFullPath(rootDirectory);
    }

    public string RootDirectory { get; }

    private string CatalogPath => Path.Combine(RootDirectory, "profiles.json");

    /// <summary>
    /// An unset or empty variable falls back to the local application data folder, and
    /// SpecialFolderOption.Create makes that folder if it is missing.
    /// </summary>
    public static DesktopProfileRegistry ForCurrentUser() =>
        new(Environment.GetEnvironmentVariable(EnvironmentVariable) is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "Galtevel", "desktop"));

    public DesktopProfileCatalog Read()
    {
        lock (Gate)
        {
            try
            {
                // Only JsonException is caught, so I/O errors reach the caller. A file holding the
                // JSON literal null, or one with no Profiles, also yields the default catalogue.
                if (File.Exists(CatalogPath) &&
                    JsonSerializer.Deserialize<DesktopProfileCatalog>(File.ReadAllText(CatalogPath)) is { Profiles: not null } catalog)
                {
                    return catalog;
                }
            }
            catch (JsonException)
            {
            }

            // The fallback catalogue is not saved; it reaches disk only with the first Write,
            // which then includes this default entry.
            return new DesktopProfileCatalog(DefaultProfileId,
                [new DesktopProfile(DefaultProfileId, "Default", AppDataLocator.DefaultAnchorDirectory)]);
        }
    }

    /// <summary>
    /// Reads the file again and throws KeyNotFoundException for an unknown id.
    /// </summary>
    public DesktopProfile Get(string id) =>
        Read().Profiles.FirstOrDefault(p => p.Id == id)
        ?? throw new KeyNotFoundException($"No workspace is registered with id {id}.");

    public DesktopProfile Add(string name, string directory, bool create)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A workspace needs a name.", nameof(name));
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("A workspace needs a directory.", nameof(directory));
        var anchor = Path.GetFullPath(directory);
        // With create set, CreateDirectory makes the directory and any parents, and it also
        // succeeds when the directory already exists. Without create, a missing directory is
        // rejected.
        if (create) Directory.CreateDirectory(anchor);
        else if (!Directory.Exists(anchor)) throw new DirectoryNotFoundException($"The directory {anchor} does not exist.");
        lock (Gate)
        {
            var catalog = Read();
            // Anchors are compared after DataDirectoryIdentity.Normalize, so two spellings that
            // normalize to the same string count as one directory.
            if (catalog.Profiles.Any(p => DataDirectoryIdentity.Normalize(p.AnchorDirectory) == DataDirectoryIdentity.Normalize(anchor)))
                throw new InvalidOperationException("This directory is already registered as a workspace.");
            // The id is a new GUID in "N" format, which is 32 hex digits without dashes. The name
            // is stored trimmed.
            var profile = new DesktopProfile(Guid.NewGuid().ToString("N"), name.Trim(), anchor);
            Write(catalog with { Profiles = [.. catalog.Profiles, profile] });
            return profile;
        }
    }

    public DesktopProfile Update(string id, string? name, bool makeDefault)
    {
        lock (Gate)
        {
            var catalog = Read();
            // Get throws for an unknown id before anything is written, so the catalogue stays as
            // it was.
            var profile = Get(id);
            // A null name keeps the current name, while a blank name is rejected.
            if (name is not null)
            {
                if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A workspace needs a name.", nameof(name));
                profile = profile with { Name = name.Trim() };
            }

            // With makeDefault false the existing default is kept, so this method can set the
            // default but never clear it.
            Write(new DesktopProfileCatalog(makeDefault ? id : catalog.DefaultId,
                [.. catalog.Profiles.Select(p => p.Id == id ? profile : p)]));
            return profile;
        }
    }

    public void Remove(string id, string? currentId)
    {
        // The check runs before the lock. A null currentId never matches a registered id.
        if (id == currentId) throw new InvalidOperationException("The running workspace cannot be removed.");
        lock (Gate)
        {
            var catalog = Read();
            var profile = Get(id);
            // Records compare by value, so the Where drops the matching entry. If that entry was
            // the default, the default falls back to DefaultProfileId.
            Write(new DesktopProfileCatalog(catalog.DefaultId == id ? DefaultProfileId : catalog.DefaultId,
                [.. catalog.Profiles.Where(p => p != profile)]));
        }
    }

    private void Write(DesktopProfileCatalog catalog)
    {
        Directory.CreateDirectory(RootDirectory);
        // Each write uses a fresh temporary name, so two writers never share a temporary file.
        var temporary = $"{CatalogPath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(catalog));
        // The move replaces the catalogue by renaming within the same directory, so a reader sees
        // either the old file or the complete new one.
        File.Move(temporary, CatalogPath, overwrite: true);
    }
}

/// <summary>The workspace chosen on the command line (--profile=ID or --profile ID).</summary>
public static class DesktopProfileSelection
{
    /// <summary>The workspace this process runs, set once at start; null for the default one.</summary>
    public static string? CurrentId { get; set; }

    /// <summary>
    /// Returns the first match. For example, ["--profile", "work"] gives "work", ["--profile="]
    /// gives null, and a trailing "--profile" with no value is ignored.
    /// </summary>
    public static string? ParseId(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--profile=", StringComparison.Ordinal))
                return args[i]["--profile=".Length..] is { Length: > 0 } id ? id : null;
            if (args[i] == "--profile" && i + 1 < args.Length)
                return args[i + 1];
        }

        return null;
    }
}
