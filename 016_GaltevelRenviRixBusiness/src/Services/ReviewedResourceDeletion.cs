/*
 * Builds a deletion review for a set of resource ids and can then carry it out. It first checks
 * any reviewed comparison-group selection against the database. It then labels each id locked,
 * absent or record, and when files are to go, file, directory or keep. The result is hashed into
 * revision tokens. PreviewAsync returns that review. ApplyAsync rebuilds the review inside a
 * database transaction and goes on only when the caller's token equals the current one.
 * DeleteBulkFilesAsync needs no token but stops if anything is kept or locked. Deletion reserves
 * ids and paths with the move guard, removes files, deletes records, commits, publishes, logs
 * grouped failures and releases the reservation in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Abstractions.Components.ResourceMove;
using Galtevel.Abstractions.Models.Input;
using Galtevel.Abstractions.Models.View;
using Galtevel.RenviRix.Models;
using Galtevel.Infrastructures.Components.App;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galtevel.RenviRix.Business.Services;

/// <summary>
/// Deletes exactly the resources and files selected in a reviewed deletion
/// preview.  The selection is checked again before anything is deleted.
/// </summary>
public sealed class ReviewedResourceDeletion
{
    private readonly GaltevelDbContext _db;
    private readonly IUserStoragePolicy _storage;
    private readonly ResourceMoveGuard _moves;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Prefix of the direct-file revision token; DeleteAsync checks for it to decide which of the
    /// two revisions a caller's token must match.
    /// </summary>
    private const string DirectPrefix = "files-v1:";

    public ReviewedResourceDeletion(GaltevelDbContext db, IUserStoragePolicy storage,
        ResourceMoveGuard moves, IServiceProvider services)
    {
        _db = db;
        _storage = storage;
        _moves = moves;
        _services = services;
    }

    public Task<ResourceDeletionReview> PreviewAsync(ReviewedResourceDeletionInput input, CancellationToken ct) =>
        SelectAsync(input, ct);

    /// <summary>
    /// Returns true only when the selection equals the union of the groups' resource ids and each
    /// group still exists unhidden with the same plan id. Its keeper and every listed id must also
    /// still be members whose resource row exists, because of the join with ResourcesV2. An empty
    /// groups array returns false.
    /// </summary>
    private async Task<bool> StillInReviewedGroups(ResourceDeletionComparisonGroup[] groups,
        HashSet<int> selected, CancellationToken ct)
    {
        if (groups.Length == 0 || !selected.SetEquals(groups.SelectMany(g => g.ResourceIds)))
        {
            return false;
        }

        var groupIds = groups.Select(g => g.GroupId).Distinct().ToArray();
        var plans = await _db.ComparisonResultGroups.AsNoTracking()
            .Where(g => groupIds.Contains(g.Id) && !g.IsHidden)
            .ToDictionaryAsync(g => g.Id, g => g.PlanId, ct);
        // Keepers are added so their membership is checked along with the selected ids.
        var relevant = selected.Concat(groups.Select(g => g.KeeperResourceId)).Distinct().ToArray();
        var membership = (await _db.ComparisonResultGroupMembers.AsNoTracking()
                .Join(_db.ResourcesV2.AsNoTracking(), m => m.ResourceId, r => r.Id,
                    (m, r) => new { m, r })
                .Where(x => groupIds.Contains(x.m.GroupId) && relevant.Contains(x.m.ResourceId))
                .Select(x => new { x.m.GroupId, x.m.ResourceId })
                .ToListAsync(ct))
            .Select(x => (x.GroupId, x.ResourceId))
            .ToHashSet();
        // Example: group 7, plan 3, keeper 10, ids [11, 12] fails if group 7 is now hidden, its
        // plan is no longer 3, or resource 12 has left the group or been removed.
        return groups.All(g => plans.TryGetValue(g.GroupId, out var plan) && plan == g.PlanId
            && membership.Contains((g.GroupId, g.KeeperResourceId))
            && g.ResourceIds.All(id => membership.Contains((g.GroupId, id))));
    }

    private async Task<ResourceDeletionReview> SelectAsync(ReviewedResourceDeletionInput input,
        CancellationToken ct)
    {
        // Deduped and sorted, so [5, 3, 5] and [3, 5] give the same items and therefore the same
        // hashes.
        var ids = input.Ids.Distinct().Order().ToArray();
        var selected = ids.ToHashSet();
        var groups = input.ComparisonGroups;
        if (groups != null && !await StillInReviewedGroups(groups, selected, ct))
        {
            // A changed selection yields an empty revision, no items and SelectionChanged set,
            // which DeleteAsync treats as a refusal.
            return new ResourceDeletionReview(string.Empty, [], true, null, null);
        }

        var rows = await _db.ResourcesV2.AsNoTracking()
            .Where(r => ids.Contains(r.Id))
            .Select(r => new Row(r.Id, r.Path, r.IsFile))
            .ToDictionaryAsync(r => r.Id, ct);
        var locked = _moves.GetLockedResourceIds();
        var lockedPaths = _moves.GetLockedPaths();
        // A row is treated as locked when its path and a locked path contain one another, checked
        // in both directions with Within.
        if (lockedPaths.Length > 0)
        {
            foreach (var row in rows.Values)
            {
                if (row.Path != null &&
                    lockedPaths.Any(p => ResourceDeletionPaths.Within(row.Path, p) || ResourceDeletionPaths.Within(p, row.Path)))
                {
                    locked.Add(row.Id);
                }
            }
        }

        // Each id gets exactly one item: "locked", "record", or "absent" when no row was found.
        var recordItems = ids.Select(id => rows.TryGetValue(id, out var row)
            ? new ResourceDeletionReviewItem(id, row.Path,
                locked.Contains(id) ? "locked" : "record", null)
            : new ResourceDeletionReviewItem(id, null, "absent", null)).ToList();
        var recordRevision = Revision(false, input.ComparisonGroups, recordItems);
        // Unlike recordRevision, this hash also covers whether each id is a file, with null for
        // absent ids, and carries DirectPrefix.
        var directServerRevision = DirectPrefix +
            Hash(new
            {
                input.ComparisonGroups,
                Items = recordItems,
                Resources = ids.Select(id => (bool?)rows.GetValueOrDefault(id)?.IsFile)
            });
        if (!input.DeleteFiles)
        {
            // Record-only mode: the revision is the record revision and no file actions are
            // decided.
            return new ResourceDeletionReview(recordRevision, recordItems, false, null, directServerRevision);
        }

        var items = recordItems.ToList();
        // Only unlocked, present records with a non-blank path are candidates for file deletion.
        var fileRows = items.Where(r => r.Action == "record" &&
            !string.IsNullOrWhiteSpace(r.Path)).ToArray();
        if (fileRows.Length == 0)
        {
            // Hashed with deleteFiles true, so this token still differs from recordRevision even
            // when no files qualify.
            return new ResourceDeletionReview(Revision(true, input.ComparisonGroups, items), items, false, recordRevision,
                directServerRevision);
        }

        var actions = new Dictionary<int, ResourceDeletionReviewItem>();
        // Collects paths that must survive: the app data directory, every path of a resource
        // outside the selection, locked rows' paths, and the paths of candidates that end up kept.
        var safePaths = new ResourceDeletionPaths();
        var services = _services.GetService<AppService>();
        safePaths.Add(services?.AppDataDirectory);
        await foreach (var path in _db.ResourcesV2.AsNoTracking()
                             .Where(r => !ids.Contains(r.Id) && r.Path != null && r.Path != "")
                             .Select(r => r.Path!).Distinct()
                             .AsAsyncEnumerable().WithCancellation(ct))
        {
            safePaths.Add(path);
        }

        foreach (var row in rows.Values.Where(r => locked.Contains(r.Id)))
        {
            safePaths.Add(row.Path);
        }

        // Deletion names that, under the path comparer, belong to both a file row and a directory
        // row among the candidates. Two ids whose names compare equal, one a file and one a
        // directory, put that name in the set.
        var groupedPaths = fileRows.Select(item => (Item: item, DeletionName: ResourceDeletionPaths.DeletionName(item.Path)))
            .Where(entry => entry.DeletionName != null).GroupBy(entry => entry.DeletionName!, ResourceDeletionPaths.Comparer)
            .Where(group => group.Select(entry => rows[entry.Item.Id].IsFile).Distinct().Skip(1).Any())
            .Select(group => group.Key).ToHashSet(ResourceDeletionPaths.Comparer);
        // First pass: candidates with no deletion name or a conflicting name are kept before any
        // other candidate is judged, and their paths are protected.
        foreach (var (identified, conflictingName) in fileRows.Select(item => (
                     Item: item,
                     DeletionName: ResourceDeletionPaths.DeletionName(item.Path))))
        {
            if (conflictingName == null || groupedPaths.Contains(conflictingName))
            {
                // An invalid name and a name shared by a file and a directory keep their files.
                actions[identified.Id] = identified with {
                    Action = "keep",
                    Reason = conflictingName == null ? "unsafe" : "conflictingTypes"
                };
                safePaths.Add(identified.Path);
            }
        }

        // Second pass runs shortest name first, so a shorter name that turns out kept is already
        // in safePaths when longer names are checked.
        foreach (var (item, name) in fileRows.Select(item => (Item: item, DeletionName: ResourceDeletionPaths.DeletionName(item.Path)))
                     .Where(entry => !actions.ContainsKey(entry.Item.Id))
                     .OrderBy(entry => entry.DeletionName!.Length))
        {
            // A non-null reason from Protection means the name is kept with that reason. Otherwise
            // the action becomes "file" or "directory" from the row.
            var reason = safePaths.Protection(name!);
            actions[item.Id] = item with {
                Action = reason == null ? (rows[item.Id].IsFile ? "file" : "directory") : "keep",
                Reason = reason
            };
            if (reason != null)
            {
                safePaths.Add(name!);
            }
        }

        // Candidates take their decided action; locked, absent and pathless items stay as they
        // were.
        items = items.Select(r => actions.GetValueOrDefault(r.Id, r)).ToList();
        return new ResourceDeletionReview(Revision(true, input.ComparisonGroups, items), items, false, recordRevision,
            directServerRevision);
    }

    /// <summary>
    /// Hashes the mode, the groups and the items. Any change to an item's action, reason or path
    /// changes the token.
    /// </summary>
    private static string Revision(bool deleteFiles, ResourceDeletionComparisonGroup[]? groups,
        List<ResourceDeletionReviewItem> items) =>
        Hash(new
        {
            deleteFiles,
            groups,
            items,
            Padding = items.Select(_ => (string?)null)
        });

    /// <summary>
    /// SHA-256 of the JSON serialisation, as 64 uppercase hex characters.
    /// </summary>
    private static string Hash<T>(T value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));

    public Task<ResourceDeletionOutcome> ApplyAsync(ReviewedResourceDeletionInput input, CancellationToken ct) =>
        DeleteAsync(input, true, ct);

    /// <summary>
    /// Bulk path: no token is required, but DeleteAsync refuses if any item is kept or locked.
    /// </summary>
    public Task<ResourceDeletionOutcome> DeleteBulkFilesAsync(int[] ids, CancellationToken ct) =>
        DeleteAsync(new ReviewedResourceDeletionInput { Ids = ids, DeleteFiles = true }, false, ct);

    private async Task<ResourceDeletionOutcome> DeleteAsync(ReviewedResourceDeletionInput input, bool requireRevision,
        CancellationToken ct)
    {
        // Opened before the review is rebuilt, so the review's reads and the record deletion run
        // in the same transaction.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        var review = await SelectAsync(input, ct);
        if (review.SelectionChanged)
        {
            return new ResourceDeletionOutcome([], [], false, true);
        }

        if (requireRevision)
        {
            // A direct-file token carries its own prefix.
            var currentRevision = input.DeleteFiles && input.Revision?.StartsWith(
                DirectPrefix, StringComparison.Ordinal) == true
                ? review.DirectFileRevision : review.Revision;
            // A missing or mismatched token returns the outcome with its third flag set and
            // deletes nothing.
            if (string.IsNullOrEmpty(input.Revision) || input.Revision != currentRevision)
            {
                return new ResourceDeletionOutcome([], [], true, false);
            }
        }

        var kept = review.Items.Where(i => i.Action == "keep").ToArray();
        var failures = review.Items.Where(i => i.Action == "locked")
            .ToDictionary(i => i.Id, i => new ResourceDeletionFailure(i.Id, "locked", null, null, null, null));
        // Bulk deletion is all or nothing: kept or locked items return their ids and failures with
        // nothing deleted.
        if (!requireRevision && (kept.Length > 0 || failures.Count > 0))
        {
            return new ResourceDeletionOutcome([], failures.Keys.ToArray(), false, false, null, kept, failures.Values.ToArray());
        }

        // Unique per call. Every non-locked, present item's id and path is reserved, and a failed
        // reservation returns the same outcome as a stale token.
        var reservation = $"resource-delete-{Guid.NewGuid():N}";
        var recordsAndFiles = review.Items.Where(i => i.Action is not ("locked" or "absent")).ToList();
        if (!_moves.TryReserve(reservation, recordsAndFiles.Select(i => i.Id), recordsAndFiles.Select(i => i.Path),
                out _))
        {
            return new ResourceDeletionOutcome([], [], true, false);
        }

        try
        {
            // Cancellation is checked only here. Later calls pass CancellationToken.None, so once
            // deletion starts, the records are removed and committed.
            ct.ThrowIfCancellationRequested();
            var filesToDelete = review.Items
                .Where(i => i.Action is "file" or "directory").ToArray();
            var deletionErrors = new Dictionary<string, (bool Directory, ResourceDeletionFailure? Failure)>(StringComparer.Ordinal);
            var nativeDeletionUnavailable = false;
            // Shortest path first, so a directory is handled before anything beneath it.
            // deletionErrors is keyed by the full path with its trailing separator trimmed.
            foreach (var item in filesToDelete.OrderBy(i => i.Path.Length))
            {
                var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(item.Path));
                ResourceDeletionFailure? failure = null;
                // A second item with the same path reuses the first outcome without deleting
                // again.
                if (deletionErrors.TryGetValue(path, out var previous))
                {
                    failure = previous.Failure;
                }
                else
                {
                    var ancestor = Path.GetDirectoryName(path);
                    // Walks up the parents to the nearest handled directory. Example: after
                    // directory /a, item /a/b finds /a and inherits its failure, or null if /a was
                    // deleted.
                    while (ancestor != null && (!deletionErrors.TryGetValue(ancestor, out var att) || !att.Directory))
                    {
                        ancestor = Path.GetDirectoryName(ancestor);
                    }

                    if (ancestor != null)
                    {
                        failure = deletionErrors[ancestor].Failure;
                    }
                    else
                    {
                        try
                        {
                            // The file flag is taken from the review action, not from the disk.
                            ResourcePathDeletion.Delete(path, item.Action == "file",
                                _storage);
                        }
                        catch (Exception exception) when (ResourceDeletionPaths.IsPathError(exception) ||
                                                          exception is Win32Exception)
                        {
                            // Path and Win32 errors become a failure for this item, and the loop
                            // continues with the next path.
                            failure = ResourceDeletionErrors.Describe(item.Id, exception);
                        }
                        catch (Exception exception) when (exception is EntryPointNotFoundException or
                                                          DllNotFoundException or BadImageFormatException)
                        {
                            failure = ResourceDeletionErrors.Describe(item.Id, exception);
                            // Native loader errors are recorded per item but logged only on their
                            // first occurrence.
                            if (!nativeDeletionUnavailable)
                            {
                                _services.GetService<ILogger<ReviewedResourceDeletion>>()?
                                    .LogError(exception,
                                        "Native resource deletion is unavailable on .NET {Runtime} for resource {ResourceId}.",
                                        Environment.Version, item.Id);
                                nativeDeletionUnavailable = true;
                            }
                        }
                    }

                    // Paths below a handled directory share its outcome and
                    // are not deleted again.
                    deletionErrors[path] = (item.Action == "directory", failure);
                }

                if (failure != null)
                {
                    // Re-keyed to this item, since an inherited failure carries the id of the item
                    // that first produced it.
                    failures[item.Id] = failure with { Id = item.Id };
                }
            }

            // Every reviewed id without a failure loses its record, including kept and absent
            // items.
            var deleted = review.Items.Select(i => i.Id).Except(failures.Keys).ToArray();
            await ResourceRecordCleanup.DeleteWithinTransaction(_db, deleted, CancellationToken.None);
            await transaction.CommitAsync(CancellationToken.None);
            // Published only after the commit has succeeded.
            ResourceRecordCleanup.PublishCommitted(_services, deleted);
            var orderedFailures = failures.Values.OrderBy(f => f.Id).ToArray();
            if (orderedFailures.Length > 0)
            {
                var logger = _services.GetService<ILogger<ReviewedResourceDeletion>>();
                // One warning per distinct reason, operation and native domain and code, giving
                // the count and the first id.
                foreach (var group in orderedFailures.GroupBy(f =>
                             (f.Reason, f.Operation, f.NativeDomain, f.NativeCode)))
                {
                    logger?.LogWarning(
                        "Resource deletion retained {Count} records. Reason {Reason}, operation {Operation}, native {Domain} {Code}; first resource {ResourceId}.",
                        group.Count(), group.Key.Reason, group.Key.Operation, group.Key.NativeDomain,
                        group.Key.NativeCode, group.First().Id);
                }
            }

            return new ResourceDeletionOutcome(deleted, orderedFailures.Select(f => f.Id).ToArray(),
                false, false, null, kept.Length > 0 ? kept : null, orderedFailures.Length > 0 ? orderedFailures : null);
        }
        finally
        {
            _moves.Release(reservation);
        }
    }

    /// <summary>
    /// Minimal projection of a resource row used while reviewing.
    /// </summary>
    private sealed record Row(int Id, string? Path, bool IsFile);
}
