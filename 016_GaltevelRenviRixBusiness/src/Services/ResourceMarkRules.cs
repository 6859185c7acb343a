/*
 * Parses a mark's JSON config, checks its match settings and merges the referenced extension
 * groups into its extension list. Each failure throws InvalidOperationException, which
 * ResourceMarkCoverage catches so it can skip the mark.
 */
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using Newtonsoft.Json;

namespace Galtevel.RenviRix.Business.Services;

internal static class ResourceMarkRules
{
    internal static ResourceMarkConfig Resolve(
        int markId,
        string configJson,
        IReadOnlyDictionary<int, ExtensionGroup> groups)
    {
        var config = JsonConvert.DeserializeObject<ResourceMarkConfig>(configJson)
            ?? throw new InvalidOperationException($"Resource mark {markId} has no matching configuration.");
        // The config is rejected when the mode is neither Layer nor Regex, when Layer mode has no
        // layer, when Regex mode has a blank pattern, when the scope is outside its two values, or
        // when the type filter is not null, File or Directory.
        if (config.MatchMode
                is not (PathMatchMode.Layer or PathMatchMode.Regex)
            || config.MatchMode == PathMatchMode.Layer && config.Layer is null
            || config.MatchMode == PathMatchMode.Regex && string.IsNullOrWhiteSpace(config.Regex)
            || config.ApplyScope
                is not (PathMarkApplyScope.MatchedOnly or PathMarkApplyScope.MatchedAndSubdirectories)
            || config.FsTypeFilter is not (null or PathFilterFsType.File or PathFilterFsType.Directory))
        {
            throw new InvalidOperationException($"Resource mark {markId} has an invalid matching configuration.");
        }

        // Without group ids, Extensions stays exactly as deserialized and may be null.
        if (config.ExtensionGroupIds is { Count: > 0 })
        {
            // The mark's own extensions come first, and a single unknown group id fails the whole
            // mark.
            var extensions = new List<string>(config.Extensions ?? []);
            foreach (var groupId in config.ExtensionGroupIds)
            {
                if (!groups.TryGetValue(groupId, out var group))
                {
                    throw new InvalidOperationException($"Resource mark {markId} refers to missing extension group {groupId}.");
                }

                extensions.AddRange(group.Extensions ?? []);
            }
            // For example, own [".png"] plus a group with [".PNG", ".jpg"] gives [".png", ".jpg"],
            // keeping the first casing seen.
            config.Extensions = extensions.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        return config;
    }

}
