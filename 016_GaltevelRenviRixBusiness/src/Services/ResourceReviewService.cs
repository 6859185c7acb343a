/*
 * Lists, removes and previews resource index records. The missing-record query is shared by the
 * page listing, the id listing and removal. Removal re-checks the disk while holding a shared edit
 * gate and a move-guard reservation, then deletes inside a transaction and publishes only after
 * commit. The mark preview streams candidate records through a matcher built from the mark's rules
 * and the boundary marks beneath it, and pages the results in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.RenviRix.Business.Components.FileExplorer.Abstractions;
using Galtevel.RenviRix.Business.Components.Resolvers;
using Galtevel.Abstractions.Extensions;
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Abstractions.Components.ResourceMove;
using Galtevel.Abstractions.Models.Db;
using Galtevel.Abstractions.Models.Domain;
using Bootstrap.Models.ResponseModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Galtevel.RenviRix.Business.Services;

public class ResourceReviewService
{
    private readonly GaltevelDbContext db;
    private readonly IUserStoragePolicy storage;
    private readonly ResourceMoveGuard moveGuard;
    private readonly IServiceProvider services;

    public ResourceReviewService(
        GaltevelDbContext db,
        IUserStoragePolicy storage,
        ResourceMoveGuard moveGuard,
        IServiceProvider services)
    {
        this.db = db;
        this.storage = storage;
        this.moveGuard = moveGuard;
        this.services = services;
    }

    /// <summary>
    /// A record counts as missing only if its status is Missing, its path is non-empty, it has a
    /// file-system source link and it has no link from any other source.
    /// </summary>
    private IQueryable<ResourceDbModel> MissingRecords()
        => db.ResourcesV2.AsNoTracking().Where(row =>
            row.Status == ResourceStatus.Missing && row.Path != null && row.Path != "" &&
            db.ResourceSourceLinks.Any(link => link.ResourceId == row.Id && link.Source == ResourceSource.FileSystem) &&
            !db.ResourceSourceLinks.Any(link => link.ResourceId == row.Id && link.Source != ResourceSource.FileSystem));

    /// <summary>
    /// Page numbers are 1-based, so page 1 skips nothing. Ordering by Path and then Id keeps paging
    /// stable when paths repeat.
    /// </summary>
    public async Task<SearchResponse<ResourceReviewItem>> GetMissing(int page, int pageSize, CancellationToken ct)
    {
        var query = MissingRecords();
        var total = await query.CountAsync(ct);
        var items = await query
            .OrderBy(row => row.Path)
            .ThenBy(row => row.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(row => new ResourceReviewItem(row.Id, row.Path!, row.IsFile))
            .ToListAsync(ct);

        return new SearchResponse<ResourceReviewItem>(items, total, page, pageSize);
    }

    public Task<int[]> GetMissingIds(CancellationToken ct)
        => MissingRecords().OrderBy(row => row.Id).Select(row => row.Id).ToArrayAsync(ct);

    public async Task<int> RemoveMissing(int[] selectedIds, CancellationToken ct)
    {
        // Duplicate ids are dropped, and an empty selection returns 0 before the gate is taken.
        var ids = selectedIds.Distinct().ToArray();
        if (ids.Length == 0)
        {
            return 0;
        }

        // A unique reservation name means the Release in finally frees only this call's
        // reservation.
        var reservation = $"cleanup-missing-{Guid.NewGuid():N}";
        // The gate is awaited before try, so finally releases it only after it was acquired.
        await ResourceSyncService.ResourceMarkEditGate.WaitAsync(ct);
        try
        {
            // Re-filtering through MissingRecords ignores selected ids that are no longer missing.
            var candidates = await MissingRecords()
                .Where(row => ids.Contains(row.Id))
                .ToListAsync(ct);

            // Directory listings are cached case-insensitively, so ten records in one folder cause
            // one read.
            var directoryEntries = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var verified = new List<ResourceDbModel>();
            foreach (var row in candidates)
            {
                ct.ThrowIfCancellationRequested();
                var path = row.Path!.StandardizePath()!;
                var directory = Path.GetDirectoryName(path);
                // Records are skipped if they have no parent directory, lie outside allowed
                // storage or are locked by a move.
                if (directory == null ||
                    !storage.IsPathAllowed(path, UserStoragePurpose.ResourceIndex) ||
                    moveGuard.IsResourceLocked(row.Id))
                {
                    continue;
                }

                if (!directoryEntries.TryGetValue(directory, out var entries))
                {
                    directoryEntries[directory] = entries = ResourceSyncService.ReadDirectoryEntries(directory, storage, ct);
                }

                // A null listing keeps the record. Deletion needs the path to be confirmed absent
                // from a listing that was read.
                if (entries != null && !entries.Contains(path))
                {
                    verified.Add(row);
                }
            }

            if (verified.Count == 0)
            {
                return 0;
            }

            // If the reservation is refused, nothing is deleted.
            if (!moveGuard.TryReserve(reservation, verified.Select(r => r.Id), verified.Select(r => r.Path!), out _))
            {
                return 0;
            }

            var byId = verified.ToDictionary(r => r.Id);
            var keys = byId.Keys.ToArray();
            await using var transaction = await db.Database.BeginTransactionAsync(ct);
            // Rows are re-read inside the transaction. Only those still missing with the same Path
            // and IsFile as when verified are deleted, so a row that changed in between survives.
            var latest = await MissingRecords().Where(r => keys.Contains(r.Id)).ToListAsync(ct);
            var remove = latest
                .Where(r => r.Path == byId[r.Id].Path && r.IsFile == byId[r.Id].IsFile)
                .Select(r => r.Id)
                .ToArray();
            await ResourceRecordCleanup.DeleteWithinTransaction(db, remove, ct);
            await transaction.CommitAsync(ct);
            // Publishing follows the commit, so listeners never hear about deletions that were
            // rolled back.
            ResourceRecordCleanup.PublishCommitted(services, remove);
            return remove.Length;
        }
        finally
        {
            moveGuard.Release(reservation);
            ResourceSyncService.ResourceMarkEditGate.Release();
        }
    }

    public async Task<SearchResponse<ResourceReviewItem>> GetMarkResources(
        int id, int page, int pageSize, CancellationToken ct)
    {
        // All live resource marks are loaded because both the target mark and the marks nested
        // under it are needed.
        var marks = await db.PathMarks.AsNoTracking()
            .Where(m => m.Type == Abstractions.Models.Db.PathMarkType.Resource &&
                        !m.IsDeleted &&
                        m.SyncStatus != Abstractions.Models.Db.PathMarkSyncStatus.Deleted)
            .ToListAsync(ct);
        var mark = marks.Find(m => m.Id == id);
        if (mark == null)
        {
            // An unknown or deleted mark id yields null rather than an empty page.
            return null!;
        }

        storage.EnsurePathAllowed(mark.Path, UserStoragePurpose.ResourceIndex);
        var categories = (await db.ExtensionGroups.AsNoTracking().ToListAsync(ct))
            .ToDictionary(g => g.Id, g => g.ToDomainModel());
        var config = ResourceMarkRules.Resolve(id, mark.ConfigJson, categories);
        // Nested marks whose config sets IsResourceBoundary are passed to the matcher.
        var boundaryMarkPaths = marks
            .Where(m => m.Path.IsPathUnder(mark.Path) && (JsonConvert.DeserializeObject<ResourceMarkConfig>(m.ConfigJson)?.IsResourceBoundary ?? false))
            .Select(m => m.Path);
        var configuredMatches = ResourceMarkPathMatcher.Create(mark.Path, config, boundaryMarkPaths);

        // Candidates are active records with a path that either have a file-system link or have an
        // effect recorded by this mark.
        var query = db.ResourcesV2.AsNoTracking().Where(row =>
            row.Path != null && row.Status == ResourceStatus.Active &&
            (db.ResourceSourceLinks.Any(link => link.ResourceId == row.Id && link.Source == ResourceSource.FileSystem) ||
             db.ResourceMarkEffects.Any(effect => effect.MarkId == id && effect.Path == row.Path)))
            .OrderBy(row => row.Path)
            .ThenBy(row => row.Id)
            .Select(row => new ResourceReviewItem(row.Id, row.Path!, row.IsFile));

        // The matcher is an in-memory delegate, so every candidate is streamed and paging happens
        // here. For example, page 3 with pageSize 10 gives offset 20, so the 21st–30th matches are
        // kept, while matches counts all of them for the total.
        var matches = 0;
        var items = new List<ResourceReviewItem>();
        var offset = (page - 1) * pageSize;
        await foreach (var item in query.AsAsyncEnumerable().WithCancellation(ct))
        {
            if (!configuredMatches(item.Path, item.IsFile))
            {
                continue;
            }

            if (matches >= offset && items.Count < pageSize)
            {
                items.Add(item);
            }

            matches++;
        }

        return new SearchResponse<ResourceReviewItem>(items, matches, page, pageSize);
    }
}
