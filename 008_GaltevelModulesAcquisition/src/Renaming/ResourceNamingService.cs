/*
 * Builds, reshapes and carries out rename plans for the entries directly under a storage root.
 * PreviewAsync captures each top-level entry, asks the chosen provider for grouping suggestions,
 * and classifies every group against library bindings and names already taken. It then saves the
 * plan, together with a snapshot of each entry, under a fresh id. RegroupAsync and ApplyAsync both
 * hold the plan store's ApplyGate and a move-guard reservation on the paths they touch, and refuse
 * to act if a fresh capture differs from the snapshot. ApplyAsync forgets the plan before moving
 * anything. It then hands library-managed groups to the library queue and performs the others
 * locally, using a staging directory with rollback.
 */
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Abstractions.Components.ResourceMove;
using System.Collections.Concurrent;
using System.Text;

namespace Galtevel.Modules.Acquisition.Renaming;

public sealed class ResourceNamingService
{
    /// <summary>
    /// Built with ToDictionary on each provider's Id, so two providers sharing an Id make the
    /// constructor throw.
    /// </summary>
    private readonly Dictionary<string, IResourceNamingProvider> _providers;
    private readonly ResourceNamingPlanStore _plans;
    private readonly ResourceNamingInventory _inventory;
    private readonly IUserStoragePolicy _storage;
    private readonly IResourceNamingLibrary _library;
    private readonly ResourceMoveGuard _reservations;

    public ResourceNamingService(
        IEnumerable<IResourceNamingProvider> providers,
        ResourceNamingPlanStore store,
        IUserStoragePolicy storage,
        IResourceNamingLibrary library,
        ResourceMoveGuard reservations)
    {
        _plans = store;
        _storage = storage;
        _library = library;
        _reservations = reservations;
        _providers = providers.ToDictionary(p => p.Id);
        // The inventory is built over the same storage policy, so captures and root resolution
        // follow the same path rules as the mutation checks below.
        _inventory = new(_storage);
    }

    /// <summary>
    /// Sorted ordinally, so callers get a stable order whatever order the providers were registered
    /// in.
    /// </summary>
    public List<string> ProviderIds => _providers.Keys.Order(StringComparer.Ordinal).ToList();

    public async Task<ResourceNamingResult> ApplyAsync(
        ResourceNamingApplyInput input,
        CancellationToken ct)
    {
        // The gate is awaited before the try, so a cancelled wait never reaches the finally and
        // never releases a gate it did not take.
        await _plans.ApplyGate.WaitAsync(ct);
        // A unique reservation id per call; the finally releases exactly this id.
        var reservation = "resource-naming-" + Guid.NewGuid().ToString("N");
        try
        {
            // The resolved root must equal the plan's root exactly, so a plan cannot be applied to
            // a different directory.
            var root = _inventory.Root(input.RootPath);
            var plan = _plans.Get(input.PlanId);
            if (root != plan.Root)
                throw new ArgumentException("RN_PLAN");
            if (input.Items == null || input.Items.Count == 0)
                throw new ArgumentException("RN_SELECTION");
            var replaceGroups = new HashSet<string>();
            var occupiedNames = OccupiedNames(root);
            var selectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var changes = new List<Change>();
            foreach (var item in input.Items)
            {
                // replaceGroups.Add rejects a second item with the same group id; blocked groups
                // can never be applied.
                if (item == null || item.Id == null || !replaceGroups.Add(item.Id) ||
                    !plan.Groups.TryGetValue(item.Id, out var group) || group.View.Status == "blocked")
                    throw new ArgumentException("RN_SELECTION");
                if (!ValidName(item.TargetName))
                    throw new ArgumentException("RN_NAME");
                // A single source directory whose name already equals the target after Unicode
                // normalization would be a no-op rename.
                if (group.Sources is [{ Directory: true, Path: var existingName }] &&
                    existingName.Normalize() == item.TargetName.Normalize())
                    throw new ArgumentException("RN_UNCHANGED");
                // selectedNames compares keys case-insensitively, so two items aiming at names
                // with equal keys collide. A group appending into its recorded existing target
                // needs that directory to be the only matching entry; any other target must not
                // match an occupied top-level name.
                var targetKey = ResourceNamingBindings.Key(item.TargetName);
                if (!selectedNames.Add(targetKey) ||
                    (group.ExistingTarget == item.TargetName
                        ? !IsOnlyExistingDirectory(root, item.TargetName)
                        : occupiedNames.Contains(targetKey)))
                    throw new ArgumentException("RN_COLLISION");
                // Zero moves means every source already sits at its destination, for example a
                // regrouped file whose relative path already equals its place under the existing
                // target.
                var change = Prepare(group, item.TargetName);
                if (change.Moves.Count == 0)
                    throw new ArgumentException("RN_UNCHANGED");
                changes.Add(change);
            }
            // Only unmanaged groups contribute paths to reserve: their sources, their authority
            // paths and their target, made absolute and deduplicated.
            var affected = changes.Where(c => c.Group.ManagedId == null)
                .SelectMany(c => c.Group.Sources.Select(s => s.Path)
                    .Concat(c.Group.AuthorityPaths ?? Array.Empty<string>())
                    .Append(c.Target))
                .Distinct()
                .Select(path => Path.Combine(root, path))
                .ToArray();
            if (!_reservations.TryReserve(reservation, [], affected, out _))
                throw new InvalidOperationException("RN_BUSY");
            var bound = await BindingsAsync(ct);
            // Bindings are read after the reservation. A managed id that no longer matches what
            // SingleDirectory reports now, including an unmanaged group that became bound, means
            // the preview's classification is out of date.
            if (affected.Any(bound.Overlaps) ||
                changes.Any(c => bound.Overlaps(Path.Combine(root, c.Target)) ||
                    c.Group.ManagedId != bound.SingleDirectory(root, c.Group.Sources)))
                throw new InvalidOperationException("RN_MANAGED");
            // Every source must be on the root's volume, because Directory.Move cannot cross
            // volumes and the staging rename assumes one volume.
            var volume = Galtevel.Abstractions.Components.FileSystem.StorageVolumes
                .Measure(root).VolumePath;
            foreach (var source in changes.SelectMany(c => c.Group.Sources))
            {
                var sourcePath = Path.Combine(root, source.Path);
                _storage.EnsureTreeMutationAllowed(sourcePath);
                ResourceNamingInventory.RejectLinks(sourcePath);
                if (StorageVolumes.Measure(sourcePath).VolumePath != volume)
                    throw new IOException("RN_VOLUME");
            }
            foreach (var change in changes)
                _storage.EnsurePathAllowed(Path.Combine(root, change.Target),
                    UserStoragePurpose.ContainerRead);
            // Recaptures the top-level entry of each source, plus each existing target that is
            // being appended to. Nothing has moved yet, so any difference from the plan snapshot
            // aborts the whole apply.
            foreach (var id in changes.SelectMany(c => c.Group.Sources)
                .Select(s => s.Path.Split('/')[0])
                .Concat(changes.Where(c => c.Target == c.Group.ExistingTarget).Select(c => c.Target))
                .Distinct())
            {
                if (_inventory.Capture(root, id, ct) != plan.Entries[id])
                    throw new IOException("RN_STALE");
            }
            // Last point where cancellation aborts everything; once the plan is forgotten it
            // cannot be applied again.
            ct.ThrowIfCancellationRequested();
            // 本地移动为破坏性操作,必须在同一锁内先使其确认失效;不能把移动留给 HTTP 响应断开后的 finally 执行。
            _plans.Forget(input.PlanId);
            var results = new List<ResourceNamingOutcome>();
            // From here each group succeeds or fails on its own; one failed group is recorded in
            // results and does not undo groups already moved.
            foreach (var change in changes)
            {
                var groupId = change.Group.View.Id;
                try
                {
                    // After the plan is forgotten, cancellation only marks the remaining groups
                    // RN_CANCELLED instead of throwing, so the caller still gets the outcome of
                    // the groups already done.
                    if (ct.IsCancellationRequested)
                    {
                        results.Add(new(groupId, false, "RN_CANCELLED", null));
                        continue;
                    }
                    foreach (var source in change.Group.Sources)
                    {
                        ResourceNamingInventory.RejectLinks(Path.Combine(root, source.Path));
                        // Captured with CancellationToken.None so the per-source check cannot be
                        // interrupted halfway through a group.
                        var current = _inventory.Capture(root, source.Path, CancellationToken.None);
                        // 二次确认:Apply 在等待锁期间目录已改变(也覆盖"两份计划同时点击应用"导致的重复入库)。
                        if (current != source)
                            throw new IOException("RN_STALE");
                    }
                    // Only regrouped groups carry RelativePaths. Their bindings are fetched again
                    // right before moving, since they were never classified against bindings by a
                    // preview.
                    if (change.Group.RelativePaths != null)
                    {
                        var planned = change.Group.Sources.Select(s => s.Path)
                            .Concat(change.Group.AuthorityPaths ?? Array.Empty<string>());
                        var current = await BindingsAsync(ct);
                        if (planned.Any(p => current.Overlaps(Path.Combine(root, p))) ||
                            current.Overlaps(Path.Combine(root, change.Target)))
                            throw new InvalidOperationException("RN_MANAGED");
                    }
                    // Managed groups are renamed through the library queue using the first move's
                    // source. Nothing moves locally, and the outcome carries the returned batch id
                    // with RN_QUEUED.
                    if (change.Group.ManagedId is { } id)
                    {
                        var batchId = await _library.QueueRenameAsync(
                            id, Path.Combine(root, change.Moves[0].From), root, change.Target,
                            "resource-naming-" + input.PlanId + "-" + groupId);
                        results.Add(new(groupId, true, "RN_QUEUED", batchId));
                        continue;
                    }
                    // The moves are recorded in the plan store before Execute touches any file.
                    _plans.Record(input.PlanId, root, groupId, change.Target, change.Moves);
                    Execute(root, change);
                    results.Add(new(groupId, true, null, null));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or ArgumentException or InvalidOperationException)
                {
                    // The exception message is the RN code, so it becomes the group's outcome
                    // note.
                    results.Add(new(groupId, false, ex.Message, null));
                }
            }
            // 已成功移入名为 <目标> 的目录,说明它原本不属于本次命名;暂时不在受管理目录中也不能作为空残留删除。
            var completed = results.Where(r => r.Success && r.BatchId == null).Select(r => r.Id).ToHashSet();
            // Parents of the sources of locally completed groups, longest path first so children
            // are removed before their parents. For source "Show/S1/e1.mkv" this tries "Show/S1"
            // and then "Show". The non-recursive delete fails on non-empty directories, and that
            // failure is swallowed.
            foreach (var path in changes.Where(c => completed.Contains(c.Group.View.Id)).SelectMany(c => c.Group.Sources).SelectMany(s => Parents(s.Path)).Distinct().OrderByDescending(p => p.Length))
            {
                var directory = Path.Combine(root, path);
                try
                {
                    ResourceNamingInventory.RejectLinks(directory);
                    _storage.EnsureTreeMutationAllowed(directory);
                    // Bound directories and any directory whose key matches a chosen target name
                    // are kept even if empty.
                    if (!bound.Overlaps(directory) && !selectedNames.Contains(ResourceNamingBindings.Key(path)))
                        Directory.Delete(directory, false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            return new ResourceNamingResult(results);
        }
        finally
        {
            // The reservation is released before the gate, so no other gated call can start while
            // these paths are still reserved.
            _reservations.Release(reservation);
            _plans.ApplyGate.Release();
        }
    }

    /// <summary>
    /// Combines the library's bindings and root paths into one value used for every overlap and
    /// managed-id check.
    /// </summary>
    private async Task<ResourceNamingBindings> BindingsAsync(CancellationToken ct) =>
        new(await _library.GetBindingsAsync(ct), await _library.GetRootPathsAsync(ct));

    /// <summary>
    /// Stage is null for a direct directory rename or an append into an existing directory;
    /// otherwise it is the name of a staging directory under the root.
    /// </summary>
    private sealed record Change(
        NamingGroup Group,
        string Target,
        string? Stage,
        IReadOnlyList<NamingMove> Moves);

    /// <summary>
    /// Turns a group and target into moves in one of three shapes: regrouped groups use their
    /// per-source relative paths, a single directory is renamed as a whole, and any other group is
    /// laid out under the target relative to the sources' common base.
    /// </summary>
    private static Change Prepare(NamingGroup group, string target)
    {
        if (group.RelativePaths is { } paths)
        {
            // No staging when appending into the existing target. Moves whose source already
            // equals the destination are dropped, so appending a file that is already in place
            // produces no move.
            var stage = group.ExistingTarget == target ? null :
                ".galtevel-renaming-" + Guid.NewGuid().ToString("N");
            var moves = group.Sources.Select(s => new NamingMove(s.Path,
                target + "/" + paths[s.Path],
                stage == null ? null : stage + "/" + paths[s.Path],
                false))
                .Where(m => m.From != m.To).ToArray();
            return new(group, target, stage, moves);
        }
        if (group.Sources is [{ Directory: true } source])
            return new(group, target, null, [new(source.Path, target, null, true)]);
        // Example: sources "Dl/x/a.mkv" and "Dl/x/b.srt" have base "Dl/x", so prefix is 5 and the
        // moves go to "target/a.mkv" and "target/b.srt", each via the same path under the stage.
        // An empty base, as for loose top-level files, keeps full paths.
        var stage2 = ".galtevel-renaming-" + Guid.NewGuid().ToString("N");
        var sourceBase = SourceBase(group.Sources);
        var prefix = sourceBase.Length == 0 ? 0 : sourceBase.Length + 1;
        var moves2 = group.Sources.Select(s =>
        {
            var relative = s.Path[prefix..];
            return new NamingMove(s.Path, target + "/" + relative, stage2 + "/" + relative, s.Directory);
        }).ToArray();
        return new(group, target, stage2, moves2);
    }

    /// <summary>
    /// A lone directory is its own base. Otherwise it starts at the first source's parent and
    /// climbs until every source lies beneath it. For "A/B/c" and "A/d" it starts at "A/B", which
    /// "A/d" fails, then "A"; it returns "" when nothing is shared.
    /// </summary>
    private static string SourceBase(IReadOnlyList<NamingSource> sources)
    {
        if (sources is [{ Directory: true } only])
            return only.Path;
        var common = Parent(sources[0].Path);
        while (common.Length > 0 && sources.Any(s => !s.Path.StartsWith(common + "/", StringComparison.Ordinal)))
            common = Parent(common);
        return common;
    }

    /// <summary>
    /// Performs one local change. An append goes to AppendToExistingDirectory; a single directory
    /// is renamed directly; anything else is assembled in a staging directory that is renamed to
    /// the target in one final move.
    /// </summary>
    private static void Execute(string root, Change change)
    {
        ResourceNamingInventory.RejectLinks(root);
        var target = Path.Combine(root, change.Target);
        if (change.Target == change.Group.ExistingTarget)
        {
            AppendToExistingDirectory(root, change);
            return;
        }
        // The collision is checked again at execution time, since the root may have changed after
        // the preflight checks.
        if (OccupiedNames(root).Contains(ResourceNamingBindings.Key(change.Target)))
            throw new IOException("RN_COLLISION");
        if (change.Stage == null)
        {
            Directory.Move(Path.Combine(root, change.Moves[0].From), target);
            return;
        }
        var staging = Path.Combine(root, change.Stage);
        var completed = new Stack<NamingMove>();
        var createdDirectories = new HashSet<string> { staging };
        // This check runs before the try, so an existing staging path throws without any rollback.
        if (Path.Exists(staging))
            throw new IOException("RN_COLLISION");
        Directory.CreateDirectory(staging);
        try
        {
            foreach (var move in change.Moves)
            {
                var source = Path.Combine(root, move.From);
                var stagedPath = Path.Combine(root, move.Staged);
                ResourceNamingInventory.RejectLinks(source);
                ResourceNamingInventory.RejectLinks(stagedPath);
                var dir = Path.GetDirectoryName(stagedPath)!;
                // Records each intermediate directory between the staged item and the staging root
                // so a rollback can delete them.
                for (var current = dir; current != staging; current = Path.GetDirectoryName(current)!)
                    createdDirectories.Add(current);
                Directory.CreateDirectory(dir);
                Move(move.Directory, source, stagedPath);
                completed.Push(move);
            }
            // The final rename happens only after every item is staged; if it fails, the catch
            // moves every staged item back.
            Directory.Move(staging, target);
        }
        catch
        {
            try
            {
                // Stack enumeration is last-in first-out, so items return to their original paths
                // in the reverse order they left.
                foreach (var move in completed)
                {
                    var stagedPath = Path.Combine(root, move.Staged);
                    var originalPath = Path.Combine(root, move.From);
                    ResourceNamingInventory.RejectLinks(stagedPath);
                    ResourceNamingInventory.RejectLinks(originalPath);
                    Move(move.Directory, stagedPath, originalPath);
                }
                // Longest paths first, so nested staging directories are removed before the
                // staging root itself.
                foreach (var directory in createdDirectories.OrderByDescending(d => d.Length))
                    if (Directory.Exists(directory))
                        Directory.Delete(directory, false);
            }
            catch (Exception rollback) when (rollback is IOException or UnauthorizedAccessException)
            {
                // A failed rollback is reported as RN_RECOVERY with the cause attached; a leftover
                // staging directory is later shown as blocked RN_RECOVERY by PreviewAsync.
                throw new IOException("RN_RECOVERY", rollback);
            }
            // After a successful rollback the original failure is rethrown unchanged.
            throw;
        }
    }

    /// <summary>
    /// Moves files one by one into the target directory that already exists, creating missing
    /// parents, and undoes every completed move and created directory if any step fails.
    /// </summary>
    private static void AppendToExistingDirectory(string root, Change change)
    {
        if (!IsOnlyExistingDirectory(root, change.Target))
            throw new IOException("RN_COLLISION");
        ResourceNamingInventory.RejectLinks(Path.Combine(root, change.Target));
        var completed = new Stack<NamingMove>();
        var createdDirectories = new List<string>();
        try
        {
            foreach (var move in change.Moves)
            {
                var source = Path.Combine(root, move.From);
                var target = Path.Combine(root, move.To);
                ResourceNamingInventory.RejectLinks(source);
                ResourceNamingInventory.RejectLinks(target);
                var missing = new Stack<string>();
                var directory = Path.GetDirectoryName(target)!;
                // Walks up from the destination's folder until it reaches a directory that exists,
                // pushing each missing one. Popping the stack later creates them shallowest first.
                while (!Directory.Exists(directory))
                {
                    missing.Push(directory);
                    directory = Path.GetDirectoryName(directory) ?? throw new IOException("RN_DESTINATION");
                }
                // The nearest existing ancestor must share the root's volume, so File.Move never
                // turns into a cross-volume copy.
                if (StorageVolumes.Measure(directory).VolumePath != StorageVolumes.Measure(root).VolumePath)
                    throw new IOException("RN_VOLUME");
                foreach (var current in missing)
                {
                    // A missing directory is not created when a sibling with an equal key already
                    // exists, so no differently spelled twin appears.
                    if (OccupiedNames(Path.GetDirectoryName(current)!).Contains(
                        ResourceNamingBindings.Key(Path.GetFileName(current))))
                        throw new IOException("RN_DESTINATION");
                    Directory.CreateDirectory(current);
                    createdDirectories.Add(current);
                }
                if (OccupiedNames(Path.GetDirectoryName(target)!).Contains(
                    ResourceNamingBindings.Key(Path.GetFileName(target))))
                    throw new IOException("RN_DESTINATION");
                // Overwrite is false, so an entry appearing at the destination after the name
                // check makes the move throw instead of replacing it.
                File.Move(source, target, false);
                completed.Push(move);
            }
        }
        catch
        {
            try
            {
                foreach (var move in completed)
                {
                    var targetPath = Path.Combine(root, move.To);
                    var sourcePath = Path.Combine(root, move.From);
                    ResourceNamingInventory.RejectLinks(targetPath);
                    ResourceNamingInventory.RejectLinks(sourcePath);
                    File.Move(targetPath, sourcePath, false);
                }
                // Directories were created shallowest first, so reversing the list deletes the
                // deepest ones first with non-recursive deletes.
                foreach (var directory in createdDirectories.AsEnumerable().Reverse())
                    Directory.Delete(directory, false);
            }
            catch (Exception rollback) when (rollback is IOException or UnauthorizedAccessException)
            {
                throw new IOException("RN_RECOVERY", rollback);
            }
            throw;
        }
    }

    /// <summary>
    /// Chooses Directory.Move or a non-overwriting File.Move according to the move's Directory
    /// flag.
    /// </summary>
    private static void Move(bool directory, string from, string to)
    {
        if (directory)
            Directory.Move(from, to);
        else
            File.Move(from, to, false);
    }

    public async Task<List<string>> GetLanguagesAsync(string providerId, CancellationToken ct)
    {
        // An unknown provider id is reported as RN_PROVIDER.
        if (!_providers.TryGetValue(providerId, out var provider))
            throw new ArgumentException("RN_PROVIDER");
        return (await provider.GetLanguagesAsync(ct)).ToList();
    }

    public async Task<ResourceNamingPreview> PreviewAsync(
        ResourceNamingPreviewInput input, CancellationToken ct)
    {
        var root = _inventory.Root(input.RootPath);
        if (!_providers.TryGetValue(input.ProviderId, out var provider))
            throw new ArgumentException("RN_PROVIDER");
        var template = new ResourceNamingTemplate(input);
        var groups = new List<NamingGroup>();
        var entries = new Dictionary<string, NamingSource>(StringComparer.Ordinal);
        // Entries are visited in ordinal order, and a failure on one entry blocks only that entry.
        foreach (var entry in Directory.EnumerateFileSystemEntries(root).Order(StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(entry);
            // A leftover staging directory from an interrupted Execute is shown as blocked rather
            // than offered for renaming.
            if (name.StartsWith(".galtevel-renaming-", StringComparison.Ordinal))
            {
                groups.Add(Blocked([name], "RN_RECOVERY"));
                continue;
            }
            // Metadata names get neither a group nor a snapshot entry.
            if (ResourceNamingInventory.IsMetadata(name))
                continue;
            try
            {
                var visible = new Dictionary<string, NamingSource>(StringComparer.Ordinal);
                // Capture fills visible with the entry and all of its descendants. The returned
                // top node is stored in entries as the snapshot that Apply and Regroup later
                // compare against.
                var top = _inventory.Capture(root, name, ct, visible);
                entries[name] = top;
                // Child paths relative to the entry, with a trailing slash for directories: under
                // "Show", "Show/S1" becomes "S1/" and "Show/S1/e1.mkv" becomes "S1/e1.mkv".
                var children = visible.Values.Where(n => n.Path != name)
                    .Select(n => n.Path[(name.Length + 1)..] + (n.Directory ? "/" : "")).ToArray();
                var suggestions = await provider.SuggestAsync(new(name, top.Directory, children), input.UseAi, ct);
                groups.AddRange(GroupEntry(top, visible, suggestions, template));
            }
            catch (Exception ex) when (ex is IOException or System.IO.InvalidDataException or
                UnauthorizedAccessException or ArgumentException or HttpRequestException)
            {
                // The exception message becomes the blocked group's note; cancellation is not in
                // the filter and still propagates.
                groups.Add(Blocked([name], ex.Message));
            }
        }
        // Groups made of exactly one top-level file are offered together for a second, cross-entry
        // grouping.
        var singleFiles = groups
            .Where(g => g.Sources is [{ Directory: false } file] && !file.Path.Contains('/'))
            .ToDictionary(g => g.Sources[0].Path, StringComparer.Ordinal);
        if (singleFiles.Count > 0)
        {
            var suggestions = await provider.SuggestLooseAsync(Path.GetFileName(root), singleFiles.Keys.ToArray(), ct);
            if (suggestions.Count > 0)
            {
                var claimed = suggestions.SelectMany(s => s.Sources).Distinct(StringComparer.Ordinal).ToArray();
                // The loose-file suggestions may only claim loose files; claiming anything else
                // fails the whole preview with RN_GROUP.
                if (claimed.Any(p => !singleFiles.ContainsKey(p)))
                    throw new System.IO.InvalidDataException("RN_GROUP");
                var bySource = claimed.ToDictionary(p => p, p => singleFiles[p].Sources[0], StringComparer.Ordinal);
                // A synthetic top with an empty path makes SourcePath use each claimed name
                // unchanged. Claimed files then lose their single-file groups, while unclaimed
                // ones keep theirs.
                var replacements = GroupEntry(new("", true, ""), bySource, suggestions, template);
                var replaced = claimed.Select(p => singleFiles[p].View.Id).ToHashSet(StringComparer.Ordinal);
                groups.RemoveAll(g => replaced.Contains(g.View.Id));
                groups.AddRange(replacements);
            }
        }
        // 子分片与非媒体附属文件(.nfo 等)先作为完整资源组命名,再在作品级收拢成一个子目录:
        // 这样同一作品可选择按季/版本/原始标题/媒体属性等多层,同名附属文件不会阻塞媒体文件的正常分组。
        foreach (var g in groups
            .Where(g => g.Suggestion is { WorkId: not null, OriginalTitle: not null, EpisodeGuide: null } &&
                g.Sources is [{ Directory: false } only] && !only.Path.Contains('/'))
            .GroupBy(g => g.Suggestion!.WorkId!)
            .Where(g => g.Count() > 1).ToArray())
        {
            // All files of the work, companions included, end up in one merged group; a work whose
            // files are all companions is left as it was.
            var sources = g.SelectMany(g => g.Sources).ToArray();
            var payload = g.Where(g => !g.Suggestion!.IsCompanion).ToArray();
            if (payload.Length == 0)
                continue;
            var work = payload[0].Suggestion!;
            // The merged title keeps only what every payload file agrees on. With attributes {A,
            // B} and {A}, only A survives; the season is kept only if all seasons match.
            var effective = work with
            {
                Attributes = work.Attributes.Where(a =>
                    payload.All(g => g.Suggestion!.Attributes.Contains(a))).ToArray(),
                TechnicalAttributes = work.TechnicalAttributes?.Where(a =>
                    payload.All(g => g.Suggestion!.TechnicalAttributes?.Contains(a) == true)).ToArray(),
                Season = payload.All(g => g.Suggestion!.Season == work.Season) ? work.Season : null
            };
            var title = template.Render(effective);
            var view = payload[0].View with
            {
                Sources = sources.Select(s => s.Path).ToArray(),
                SuggestedName = title,
                Status = title == null ? "review" : "ready"
            };
            foreach (var discarded in g)
                groups.Remove(discarded);
            // The merged group is created without a Suggestion, so the companion check below no
            // longer applies to it.
            groups.Add(new(view, sources));
        }
        var bound = await BindingsAsync(ct);
        var occupied = OccupiedNames(root);
        // Suggested names whose keys occur in more than one group; every one of them is marked as
        // a conflict below.
        var duplicates = groups.Select(g => g.View.SuggestedName).Where(n => n != null)
            .GroupBy(n => ResourceNamingBindings.Key(n)!, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var results = groups.OrderBy(g => g.View.Sources[0], StringComparer.Ordinal).Select(g =>
        {
            var name = g.View.SuggestedName;
            // Blocked groups are returned as they are, without a managed id and with CanRegroup
            // left false.
            if (g.View.Status == "blocked")
                return g;
            // 显式计算一次:不能用 with-表达式对象初始化器内部的 View 取旧值,否则"可重组"标记会从初始化结果丢失。
            g = g with { ManagedId = bound.SingleDirectory(root, g.Sources) };
            // An unmanaged group that still touches a bound path cannot be renamed here at all.
            if (g.ManagedId == null && g.Sources.Select(s => s.Path)
                .Concat(g.AuthorityPaths ?? Array.Empty<string>()).Any(p => bound.Overlaps(Path.Combine(root, p))))
                return g with { View = g.View with { Status = "blocked", Note = "RN_MANAGED" } };
            var view = g.View with { CanRegroup = g.ManagedId == null && g.Sources.Count > 0 };
            g = g with { View = view };
            // Checked before the occupied-name test, because an unchanged directory's own name is
            // always in the occupied set.
            if (name != null && g.Sources is [{ Directory: true } source] &&
                source.Path.Normalize() == name.Normalize())
                return g with { View = view with { Status = "unchanged" } };
            if (g.Suggestion is { IsCompanion: true })
                return g with { View = view with { Status = "review", Note = "RN_COMPANION" } };
            // No rendered title: the group keeps its status from GroupEntry, which is review.
            if (name == null)
                return g;
            var key = ResourceNamingBindings.Key(name)!;
            // A name conflicts when another group proposes it, when an entry under the root
            // already has that key, or when it overlaps a bound path.
            if (duplicates.Contains(key) || occupied.Contains(key) || bound.Overlaps(Path.Combine(root, name)))
                return g with { View = view with { Status = "conflict", Note = "RN_COLLISION" } };
            return ValidName(name)
                ? g
                : g with { View = view with { Status = "conflict", Note = "RN_NAME" } };
        }).ToDictionary(g => g.View.Id);
        var planId = Guid.NewGuid().ToString("N");
        // The plan keeps the groups and the per-entry snapshots under a new id; only the views go
        // back to the caller.
        _plans.Save(planId, new(root, results, entries));
        return new(planId, root, results.Values.Select(g => g.View).ToArray());
    }

    /// <summary>
    /// Resolves each suggestion's relative sources against top into captured nodes. It builds one
    /// group per suggestion and adds a blocked RN_UNGROUPED group for whatever no suggestion
    /// covers.
    /// </summary>
    private static IReadOnlyList<NamingGroup> GroupEntry(
        NamingSource top,
        Dictionary<string, NamingSource> nodes,
        IReadOnlyList<ResourceNamingSuggestion> suggestions,
        ResourceNamingTemplate template)
    {
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<NamingGroup>();
        foreach (var suggestion in suggestions)
        {
            var sources = new List<NamingSource>();
            foreach (var relative in suggestion.Sources)
            {
                var path = SourcePath(top.Path, relative);
                // A source that was not captured, or that is claimed by two suggestions, makes the
                // suggestion set invalid.
                if (!nodes.TryGetValue(path, out var node) || !claimed.Add(path))
                    throw new System.IO.InvalidDataException("RN_GROUP");
                sources.Add(node);
            }
            if (sources.Count == 0)
                throw new System.IO.InvalidDataException("RN_GROUP");
            var title = template.Render(suggestion);
            // A review reason only overrides the note when it would actually rename a single
            // directory to a different name.
            var metadataConflict = suggestion is { ReviewNameChangeReason: { } } && title is { } &&
                sources is [{ Directory: true } original] &&
                Path.GetFileName(original.Path).Normalize() != title.Normalize();
            var episodeGuide = suggestion.EpisodeGuide;
            if (episodeGuide is not null)
            {
                var paths = sources.Select(s => s.Path).ToHashSet(StringComparer.Ordinal);
                // Episode sources are rebased like group sources and must all belong to this
                // group.
                var episodes = episodeGuide.Episodes
                    .Select(e => e with { Source = SourcePath(top.Path, e.Source) }).ToArray();
                if (episodes.Any(e => !paths.Contains(e.Source)))
                    throw new System.IO.InvalidDataException("RN_GROUP");
                episodeGuide = episodeGuide with { Episodes = episodes };
            }
            var item = new ResourceNamingItem(
                Guid.NewGuid().ToString("N"),
                sources.Select(s => s.Path).ToArray(),
                title,
                suggestion.EvidenceUrl,
                metadataConflict ? suggestion.ReviewNameChangeReason : suggestion.Note,
                title == null || metadataConflict || episodeGuide is not null ? "review" : "ready",
                sources is [{ Directory: true }],
                false,
                episodeGuide);
            // When the suggestion requires an unbound entry and picks sources inside top rather
            // than top itself, top becomes the authority path that binding checks must also cover.
            result.Add(new(item, sources, null, suggestion,
                AuthorityPaths: suggestion.RequiresUnboundEntry && top.Path.Length > 0 &&
                    sources.All(s => s.Path != top.Path) ? [top.Path] : null));
        }
        // 直属条目一旦属于某个候选,它的内部层级就必须进入该候选。部分重叠是来源或 AI 的歧义,绝不猜测归属。
        if (claimed.Any(path => Parents(path).Any(claimed.Contains)))
            throw new System.IO.InvalidDataException("RN_GROUP");
        // Example: with "Show/S1/e1.mkv" claimed, the ancestors are "Show/S1" and "Show".
        // Unclaimed "Show/S1/e2.mkv" and "Show/extras" are reported, while "Show/extras/x" is
        // covered by its parent. If nothing is claimed, only top itself remains.
        var ancestors = claimed.SelectMany(Parents).ToHashSet(StringComparer.Ordinal);
        var remaining = nodes.Keys.Where(path => !claimed.Contains(path) && !ancestors.Contains(path) &&
            (path == top.Path || ancestors.Contains(Parent(path)))).Order(StringComparer.Ordinal).ToArray();
        if (remaining.Length > 0)
            result.Add(Blocked(remaining, "RN_UNGROUPED"));
        return result;
    }

    /// <summary>
    /// "" yields top; an empty top yields the trimmed relative path; otherwise "Show" with "S1/"
    /// yields "Show/S1".
    /// </summary>
    private static string SourcePath(string top, string relative) =>
        relative.Length == 0 ? top :
        top.Length == 0 ? relative.TrimEnd('/') : top + "/" + relative.TrimEnd('/');

    /// <summary>
    /// Each reserved path character is swapped for the character at the same index in the
    /// replacement string, and the result is then passed through the sanitizer.
    /// </summary>
    internal static string FormatPart(string value)
    {
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var index = "/\\:*?\"<>|".IndexOf(chars[i]);
            if (index >= 0)
                chars[i] = "／＼：＊？＂〈〉｜"[index];
        }
        return FileNameSanitizer.Sanitize(new string(chars));
    }

    /// <summary>
    /// A blocked group has no title and no sources, so it never produces moves.
    /// </summary>
    private static NamingGroup Blocked(IReadOnlyList<string> paths, string note) =>
        new(new(Guid.NewGuid().ToString("N"), paths, null, null, note, "blocked", false, false, null),
            Array.Empty<NamingSource>());

    /// <summary>
    /// "a/b/c" gives "a/b"; a name without a slash gives "".
    /// </summary>
    private static string Parent(string relative)
    {
        var index = relative.LastIndexOf('/');
        return index < 0 ? "" : relative[..index];
    }

    /// <summary>
    /// With Assignments null it only lists the files of the selected groups. With assignments it
    /// rebuilds those files into new groups, one per target name, and saves the result as a new
    /// plan.
    /// </summary>
    public async Task<ResourceNamingRegroupResult> RegroupAsync(
        ResourceNamingRegroupInput input, CancellationToken ct)
    {
        await _plans.ApplyGate.WaitAsync(ct);
        var reservation = "resource-regroup-" + Guid.NewGuid().ToString("N");
        try
        {
            var plan = _plans.Get(input.PlanId);
            // The root may be given as the plan's root string itself, or as any fully qualified
            // path that resolves to it once the trailing separator is removed.
            if (input.RootPath != plan.Root && (!Path.IsPathFullyQualified(input.RootPath) ||
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(input.RootPath)) != plan.Root))
                throw new ArgumentException("RN_PLAN");
            var root = _inventory.Root(plan.Root);
            if (input.GroupIds is not { Count: > 0 })
                throw new ArgumentException("RN_REGROUP");
            var selected = new Dictionary<string, NamingGroup>(StringComparer.Ordinal);
            foreach (var id in input.GroupIds)
            {
                // Groups must be regroupable, unmanaged and listed once. Blocked groups are
                // allowed only with note RN_KEEP, which is what earlier unassigned buckets
                // receive.
                if (id == null || !plan.Groups.TryGetValue(id, out var g) || !g.View.CanRegroup ||
                    g.ManagedId != null || g.View.Status == "blocked" && g.View.Note != "RN_KEEP" ||
                    !selected.TryAdd(id, g))
                    throw new ArgumentException("RN_REGROUP");
            }
            var bound = await BindingsAsync(ct);
            var owners = selected.Values.SelectMany(g => g.Sources.Select(s => (s.Path, g)))
                .ToDictionary(p => p.Path, p => p.g, StringComparer.Ordinal);
            var targets = new HashSet<string>(StringComparer.Ordinal);
            // A null TargetName means the file is kept where it is; named targets are validated
            // and reserved below.
            foreach (var member in input.Assignments ?? [])
            {
                if (member == null || member.Source == null) throw new ArgumentException("RN_REGROUP");
                if (member.TargetName == null) continue;
                if (!ValidName(member.TargetName)) throw new ArgumentException("RN_NAME");
                targets.Add(member.TargetName);
            }
            var affected = owners.Keys.Concat(selected.Values.SelectMany(g => g.AuthorityPaths ?? Array.Empty<string>()))
                .Concat(targets).Select(p => Path.Combine(root, p)).Distinct().ToArray();
            if (!_reservations.TryReserve(reservation, [], affected, out _))
                throw new InvalidOperationException("RN_BUSY");
            // Bound paths cannot be regrouped, and every affected path must allow tree mutation.
            var volume = StorageVolumes.Measure(root).VolumePath;
            foreach (var path in affected)
            {
                if (bound.Overlaps(path)) throw new InvalidOperationException("RN_MANAGED");
                _storage.EnsureTreeMutationAllowed(path);
            }
            var visible = new Dictionary<string, NamingSource>(StringComparer.Ordinal);
            var existingTargets = new HashSet<string>(StringComparer.Ordinal);
            // Both recorded existing targets and top-level source directories can receive files
            // without creating a new directory.
            foreach (var group in selected.Values)
            {
                if (group.ExistingTarget != null) existingTargets.Add(group.ExistingTarget);
                foreach (var directory in group.Sources.Where(s => s.Directory && !s.Path.Contains('/')))
                    existingTargets.Add(directory.Path);
            }
            // Each capture refreshes visible and must match the plan snapshot, or the regroup is
            // rejected as stale.
            foreach (var topEntry in owners.Keys.Select(p => p.Split('/')[0]).Concat(existingTargets).Distinct())
            {
                if (_inventory.Capture(root, topEntry, ct, visible) != plan.Entries[topEntry])
                    throw new IOException("RN_STALE");
            }
            var members = new List<ResourceNamingMember>();
            var bases = selected.Values.ToDictionary(g => g.View.Id, g => SourceBase(g.Sources));
            foreach (var source in visible.Values.Where(s => !s.Directory))
            {
                // A file belongs to the group that owns its own path, or else to the group owning
                // its nearest ancestor directory.
                var owner = owners.GetValueOrDefault(source.Path)
                    ?? Parents(source.Path).Select(p => owners.GetValueOrDefault(p)).FirstOrDefault(g => g != null);
                if (owner == null) continue;
                if (StorageVolumes.Measure(Path.Combine(root, source.Path)).VolumePath != volume)
                    throw new IOException("RN_VOLUME");
                var b = bases[owner.View.Id];
                // For example, a group whose source is directory "Show" has base "Show", so
                // "Show/S1/e1.mkv" gets the relative path "S1/e1.mkv".
                var relative = owner.RelativePaths?.GetValueOrDefault(source.Path) ??
                    (b.Length == 0 ? source.Path : source.Path[(b.Length + 1)..]);
                members.Add(new(source.Path, owner.View.Id, relative));
            }
            members.Sort((a, b) => string.CompareOrdinal(a.Source, b.Source));
            if (input.Assignments == null)
                return new(members, null);
            // Assignments must name every member exactly once and nothing else.
            if (members.Count == 0 || input.Assignments.Count != members.Count)
                throw new ArgumentException("RN_REGROUP");
            var assigned = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var member in input.Assignments)
                if (!assigned.TryAdd(member.Source, member.TargetName))
                    throw new ArgumentException("RN_REGROUP");
            if (members.Any(m => !assigned.ContainsKey(m.Source)))
                throw new ArgumentException("RN_REGROUP");
            var participating = members.Select(m => m.GroupId).ToHashSet(StringComparer.Ordinal);
            // Keeps every unselected group. A selected group survives only if none of its files
            // took part and its single source directory is not one of the new targets.
            var groups = plan.Groups.Where(p => !selected.ContainsKey(p.Key) || !participating.Contains(p.Key) &&
                !(p.Value.Sources is [{ Directory: true } sourceDirectory] && targets.Contains(sourceDirectory.Path)))
                .ToDictionary(p => p.Key, p => p.Value);
            var occupied = OccupiedNames(root);
            // Names still proposed by surviving groups cannot be taken by a new bucket.
            var reservedNames = groups.Values.Select(g => g.View.SuggestedName).OfType<string>()
                .Select(ResourceNamingBindings.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var bucket in members.GroupBy(m => assigned[m.Source], StringComparer.Ordinal))
            {
                var target = bucket.Key;
                var existing = target != null && existingTargets.Contains(target);
                if (target != null)
                {
                    var key = ResourceNamingBindings.Key(target)!;
                    // An occupied name is allowed only when it is an existing target that is the
                    // sole matching directory.
                    if (!reservedNames.Add(key) || occupied.Contains(key) && !existing ||
                        existing && !IsOnlyExistingDirectory(root, target))
                        throw new ArgumentException("RN_COLLISION");
                }
                var relative = bucket.ToDictionary(m => m.Source, m => m.RelativePath, StringComparer.Ordinal);
                if (target != null) CheckDestinations(target, relative,
                    existing ? visible.Values : Array.Empty<NamingSource>());
                var sources = bucket.Select(m => visible[m.Source]).ToArray();
                // An existing target whose members all already sit at their relative paths needs
                // no moves and is marked unchanged.
                var confirmed = existing && relative.All(p => p.Key == target + "/" + p.Value);
                var view = new ResourceNamingItem(
                    Guid.NewGuid().ToString("N"),
                    sources.Select(s => s.Path).ToArray(),
                    target,
                    null,
                    target == null ? "RN_KEEP" : "RN_MANUAL",
                    target == null ? "blocked" : confirmed ? "unchanged" : "review",
                    false,
                    true,
                    null);
                // The new group inherits the authority paths of every contributing group, or those
                // groups' source paths when they had none.
                var authority = bucket.Select(m => m.GroupId).Distinct()
                    .SelectMany(id => selected[id].AuthorityPaths ?? selected[id].Sources.Select(s => s.Path))
                    .Distinct().ToArray();
                groups.Add(view.Id, new(view, sources, null,
                    RelativePaths: relative, ExistingTarget: existing ? target : null, AuthorityPaths: authority));
            }
            var next = Guid.NewGuid().ToString("N");
            // The new plan reuses the old snapshots.
            _plans.Save(next, new(root, groups, plan.Entries));
            return new(members, new(next, root, groups.Values
                .OrderBy(g => g.View.Sources[0], StringComparer.Ordinal).Select(g => g.View).ToArray()));
        }
        finally { _reservations.Release(reservation); _plans.ApplyGate.Release(); }
    }

    /// <summary>真正可用的已有目录必须是当前根目录内唯一匹配目标名的条目；来源本身不能隐藏同名条目。</summary>
    private static bool IsOnlyExistingDirectory(string root, string name)
    {
        var matching = Directory.EnumerateFileSystemEntries(root)
            .Select(Path.GetFileName).OfType<string>()
            .Where(n => string.Equals(ResourceNamingBindings.Key(n), ResourceNamingBindings.Key(name),
                StringComparison.OrdinalIgnoreCase));
        // Matching is by key, ignoring case, but the only match must have exactly the requested
        // spelling and must be a directory.
        return matching.SequenceEqual([name]) && Directory.Exists(Path.Combine(root, name));
    }

    /// <summary>新建目录不会收编已有条目;重复大小写、文件/目录混用或文件夹父子冲突都不能被静默覆盖。</summary>
    private static void CheckDestinations(
        string target, IReadOnlyDictionary<string, string> relative, IEnumerable<NamingSource> occupied)
    {
        // paths holds destination file keys; directories maps each implied parent key to the first
        // spelling seen.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var existing = occupied.Where(s => s.Path.StartsWith(target + "/", StringComparison.Ordinal))
            .ToLookup(s => ResourceNamingBindings.Key(s.Path)!, StringComparer.OrdinalIgnoreCase);
        foreach (var (source, value) in relative)
        {
            var destination = target + "/" + value;
            var key = ResourceNamingBindings.Key(destination)!;
            // Example: members bound for "T/x" and "T/x/y" fail in either order, because "T/x"
            // cannot be both a file and a parent. An existing entry with an equal key must be the
            // very file being moved.
            if (!paths.Add(key) || directories.ContainsKey(key) ||
                existing[key].Any(s => s.Directory || s.Path != source))
                throw new ArgumentException("RN_DESTINATION");
            foreach (var parent in Parents(destination))
            {
                var parentKey = ResourceNamingBindings.Key(parent)!;
                // A parent must not be a destination file or spelled two ways, and any existing
                // entry with its key must be that same directory.
                if (paths.Contains(parentKey) ||
                    directories.TryGetValue(parentKey, out var existingParent) && existingParent != parent ||
                    existing[parentKey].Any(s => !s.Directory || s.Path != parent))
                    throw new ArgumentException("RN_DESTINATION");
                directories[parentKey] = parent;
            }
        }
    }

    /// <summary>
    /// Yields ancestors nearest first, excluding the empty root path.
    /// </summary>
    private static IEnumerable<string> Parents(string relative)
    {
        for (var parent = Parent(relative); parent.Length > 0; parent = Parent(parent))
            yield return parent;
    }

    /// <summary>
    /// Keys of the root's direct entries, compared ignoring case.
    /// </summary>
    private static HashSet<string> OccupiedNames(string root) =>
        Directory.EnumerateFileSystemEntries(root)
            .Select(p => ResourceNamingBindings.Key(Path.GetFileName(p))!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Blank names, metadata names, names the sanitizer would change, and names over 255 UTF-8
    /// bytes are rejected.
    /// </summary>
    private static bool ValidName(string name) =>
        !string.IsNullOrWhiteSpace(name) && !ResourceNamingInventory.IsMetadata(name) &&
        name == FileNameSanitizer.Sanitize(name) && Encoding.UTF8.GetByteCount(name) <= 255;
}
