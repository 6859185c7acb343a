/*
 * Manages named resource scopes, each holding a search condition that resource profiles can bind
 * to. A bound profile's effective search is composed from the scope's search and the profile's own
 * search. Scope writes are guarded by a Revision match and profile writes by an UpdatedAt match,
 * each inside a database transaction. When a scope's search changes and a bound profile has
 * playable-file settings, cached playable files are dropped for resources matched by the old or
 * new search. Entities returned from Add and Update are detached from the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galtevel.Abstractions.Models.Db;
using Galtevel.Abstractions.Services;
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Search.Models.Db;
using Bootstrap.Components.Orm;
using Bootstrap.Components.Orm.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Galtevel.RenviRix.Business.Services;

public sealed class ResourceScopeService<TDbContext>(
    TDbContext db,
    FullMemoryCacheResourceService<TDbContext, ResourceScopeDbModel, int> scopes,
    FullMemoryCacheResourceService<TDbContext, ResourceProfileDbModel, int> profiles,
    IServiceProvider services) : IResourceScopeService where TDbContext : DbContext
{
    /// <summary>
    /// Resolved from the provider on every access rather than held from construction; Index is
    /// resolved the same way.
    /// </summary>
    private IResourceProfileService Profiles => services.GetRequiredService<IResourceProfileService>();
    private IResourceProfileIndexService Index => services.GetRequiredService<IResourceProfileIndexService>();

    public Task<List<ResourceScopeDbModel>> GetAll() => scopes.GetAll(null, true);

    /// <summary>
    /// Rejects a blank name or one longer than 128 characters after trimming; for example "  abc  "
    /// passes as length 3. Source and epoch are checked by ResourceProfileScope.Validate. A null
    /// condition counts as "{}" for the size and parse checks.
    /// </summary>
    private async Task Validate(string name, string? json, string? source, string? epoch)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 128)
            throw new ArgumentException("Use a scope name of 1–128 characters.");
        ResourceProfileScope.Validate(source, epoch);
        // The limit is 1048576 bytes of UTF-8, not characters, so multi-byte text reaches it
        // sooner.
        if (System.Text.Encoding.UTF8.GetByteCount(json ?? "") > 1048576)
            throw new ArgumentException("The resource condition is too large.");
        try
        {
            // Unknown members and nesting deeper than 32 raise JsonException, which the catch
            // turns into an ArgumentException; a literal "null" yields the separate "required"
            // error.
            var parsed = JsonConvert.DeserializeObject<ResourceSearchDbModel>(json ?? "{}", new JsonSerializerSettings
            {
                MaxDepth = 32,
                MissingMemberHandling = MissingMemberHandling.Error
            });
            if (parsed == null)
                throw new ArgumentException("A resource condition is required.");
        }
        catch (JsonException ex)
        {
            throw new ArgumentException("The resource condition is invalid.", ex);
        }
        // Only scopes without a source device also have the condition checked by the source
        // evaluator.
        if (source == null) await services.GetRequiredService<IResourceProfileSourceEvaluator>().ParseSearchAsync(json);
    }

    public async Task<ResourceScopeDbModel> Add(string name, string? searchJson, string? sourceDeviceId, string? sourceLibraryEpoch)
    {
        await Validate(name, searchJson, sourceDeviceId, sourceLibraryEpoch);
        var now = DateTime.UtcNow;
        var scope = new ResourceScopeDbModel
        {
            Name = name.Trim(),
            SearchJson = searchJson,
            SourceDeviceId = sourceDeviceId,
            SourceLibraryEpoch = sourceLibraryEpoch,
            CreatedAt = now,
            UpdatedAt = now
        };
        await scopes.Add(scope);
        // The saved scope is detached so the instance handed back is no longer tracked by db.
        db.Detach(scope);
        return scope;
    }

    public async Task<ResourceScopeDbModel> Update(int id, int expectedRevision, string name, string? searchJson)
    {
        await Validate(name, searchJson, null, null);
        var now = DateTime.UtcNow;
        // Read before the update so the old search can be compared with the new one once the
        // transaction commits.
        var previous = await scopes.GetByKey(id);
        await using var transaction = await db.Database.BeginTransactionAsync();
        // Rows match only while the stored Revision equals expectedRevision, so a concurrent
        // writer leaves zero rows. For example, expected 4 stores 5.
        var rows = await scopes.UpdateRange(
            s => s.Id == id && s.Revision == expectedRevision,
            s =>
            {
                s.Name = name.Trim();
                s.SearchJson = searchJson;
                s.UpdatedAt = now;
                s.Revision = expectedRevision + 1;
            });
        if (rows == 0) throw new InvalidOperationException(ResourceScopeErrors.GenerationConflict);
        // Every profile bound to this scope gets its effective search recomposed in the same
        // transaction, so a failure rolls back the scope change too.
        await profiles.UpdateRange(p => p.ScopeId == id, p =>
        {
            p.EffectiveSearchJson = ResourceProfileScope.Compose(searchJson, p.SearchJson);
            p.UpdatedAt = now;
        });
        await transaction.CommitAsync();
        var scope = (await scopes.GetByKey(id))!;
        var hasPlayableRules = (await profiles.GetAll(p => p.ScopeId == id)).Any(p => p.PlayableFileSettingsJson != null);
        // Null and "{}" compare equal here, so switching between them does not invalidate caches.
        var playableChanged = hasPlayableRules &&
                              !string.Equals(previous?.SearchJson ?? "{}", searchJson ?? "{}", StringComparison.Ordinal);
        if (playableChanged) await InvalidatePlayable(previous?.SearchJson, searchJson);
        db.Detach(scope);
        return scope;
    }

    /// <summary>
    /// Deletes only on a Revision match; bound profiles are unbound in the same transaction and
    /// keep an effective search composed from their own search alone.
    /// </summary>
    public async Task Delete(int id, int expectedRevision)
    {
        await using var transaction = await db.Database.BeginTransactionAsync();
        var rows = await scopes.RemoveAll(s => s.Id == id && s.Revision == expectedRevision);
        if (rows == 0) throw new InvalidOperationException(ResourceScopeErrors.GenerationConflict);
        var now = DateTime.UtcNow;
        await profiles.UpdateRange(p => p.ScopeId == id, p =>
        {
            p.ScopeId = null;
            p.EffectiveSearchJson = ResourceProfileScope.Compose(null, p.SearchJson);
            p.UpdatedAt = now;
        });
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Binds a profile to a scope, or unbinds it when scopeId is null, after checking that
    /// UpdatedAt still equals expectedUpdatedAt.
    /// </summary>
    public async Task<ResourceProfile> Bind(int profileId, int? scopeId, DateTime expectedUpdatedAt)
    {
        var now = DateTime.UtcNow;
        await using var transaction = await db.Database.BeginTransactionAsync();
        var profile = await profiles.GetByKey(profileId) ?? throw new KeyNotFoundException();
        if (profile.UpdatedAt != expectedUpdatedAt) throw new InvalidOperationException(ResourceScopeErrors.StaleVersion);
        // Snapshot of the domain profile from the index, used as the base of the returned value.
        var before = Index.Get(profileId);
        ResourceScopeDbModel? scope = null;
        if (scopeId is int id)
        {
            scope = await scopes.GetByKey(id) ?? throw new InvalidOperationException(ResourceScopeErrors.MissingScope);
            // A scope that exists but is flagged Deleted cannot be bound.
            if (scope.Deleted) throw new InvalidOperationException(ResourceScopeErrors.DeletedScope);
        }

        var effectiveSearch = ResourceProfileScope.Compose(scope?.SearchJson, profile.SearchJson);
        var previousScope = profile.ScopeId is int previousScopeId ? await scopes.GetByKey(previousScopeId) : null;
        // Validated against the previously bound scope's search, which is null when the profile
        // had no scope.
        ResourceProfileScope.ValidatePair(profile.Name, profile.Description, effectiveSearch, previousScope?.SearchJson);
        if (!string.IsNullOrWhiteSpace(effectiveSearch))
            await services.GetRequiredService<IResourceProfileSourceEvaluator>().ParseSearchAsync(effectiveSearch);
        profile.ScopeId = scopeId;
        profile.EffectiveSearchJson = effectiveSearch;
        profile.UpdatedAt = now;
        await profiles.Update(profile);
        await transaction.CommitAsync();
        // The result is built from the index snapshot plus the new fields, not reread from the
        // database.
        return before with { ScopeId = scopeId, EffectiveSearchJson = effectiveSearch, UpdatedAt = now };
    }

    /// <summary>
    /// Replaces one rule kind's settings JSON on a profile, using the same UpdatedAt check as Bind.
    /// </summary>
    public async Task<ResourceProfile> UpdateRule(int profileId, ResourceProfileRuleKind kind, string? valueJson, DateTime expectedUpdatedAt)
    {
        var now = DateTime.UtcNow;
        await using var transaction = await db.Database.BeginTransactionAsync();
        var profile = await profiles.GetByKey(profileId) ?? throw new KeyNotFoundException();
        if (profile.UpdatedAt != expectedUpdatedAt) throw new InvalidOperationException(ResourceScopeErrors.StaleVersion);
        var before = Index.Get(profileId);
        // Round-trips the JSON through type T, which rejects unknown members and normalises
        // formatting; a null input or a JSON "null" yields null, which clears that rule.
        string? Serialize<T>()
        {
            var parsed = valueJson == null ? default : JsonConvert.DeserializeObject<T>(valueJson, new JsonSerializerSettings { MaxDepth = 32, MissingMemberHandling = MissingMemberHandling.Error });
            return parsed == null ? null : JsonConvert.SerializeObject(parsed);
        }
        // Any kind other than Enhancer or PlayableFile is parsed as property options.
        var value = kind == ResourceProfileRuleKind.Enhancer
            ? Serialize<ResourceProfileEnhancerOptions>() : kind == ResourceProfileRuleKind.PlayableFile
                ? Serialize<ResourceProfilePlayableFileOptions>() : Serialize<ResourceProfilePropertyOptions>();
        switch (kind)
        {
            case ResourceProfileRuleKind.Enhancer: profile.EnhancerSettingsJson = value; break;
            case ResourceProfileRuleKind.PlayableFile: profile.PlayableFileSettingsJson = value; break;
            case ResourceProfileRuleKind.Property: profile.PropertySettingsJson = value; break;
        }
        profile.UpdatedAt = now;
        await profiles.Update(profile);
        await transaction.CommitAsync();
        return before with
        {
            EnhancerSettings = profile.EnhancerSettingsJson == null ? null : profile.ToDomainModel().EnhancerSettings,
            PlayableFileSettings = profile.PlayableFileSettingsJson == null ? null : profile.ToDomainModel().PlayableFileSettings,
            PropertySettings = profile.PropertySettingsJson == null ? null : profile.ToDomainModel().PropertySettings,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Unions the resource ids matched by the old and new searches, so both resources leaving and
    /// resources entering the scope lose cached playable files. A null search is treated as "{}",
    /// and the cache call is skipped when no ids match.
    /// </summary>
    private async Task InvalidatePlayable(string? previous, string? next)
    {
        var ids = await Profiles.GetMatchingResourceIdsBySearchJson(previous ?? "{}");
        ids.UnionWith(await Profiles.GetMatchingResourceIdsBySearchJson(next ?? "{}"));
        if (ids.Count > 0)
            await services.GetRequiredService<IResourceService>().DeleteResourceCacheByResourceIdsAndCacheType(ids, ResourceCacheType.PlayableFiles);
    }
}
