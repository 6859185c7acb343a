using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Text.Json;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services;

public partial class PostParserTaskService<TDbContext> : IPostParserTaskService where TDbContext : DbContext
{
    /// <summary>
    /// Reads, groups, filters and pages terminal/derived parse facts from historical
    /// archived payloads. This stays backend-owned so large payload columns and the
    /// full-history derivation are paged instead of entering every browser list.
    /// </summary>
    public async Task<PostParserTaskPage> SearchPage(PostParserTaskSearchInput input, CancellationToken ct)
    {
        // Page size must be 1–100, keyword at most 1000 characters, status "all" or a known group,
        // and a locate id positive when one is given.
        if (input.PageIndex < 1 || input.PageSize is < 1 or > 100 ||
            (input.Keyword?.Length ?? 0) > 1000 ||
            input.Status is { } status && status != "all" && !StatusGroups.Contains(input.Status) ||
            input.LocateTaskId is <= 0)
            throw new ArgumentException("Provide a valid parser page, bounded keyword and status filter.");
        var scope = ValidateFilterScope(new PostParserTaskFilterScope
        {
            Keyword = input.Keyword,
            Status = input.Status,
            ReasonCode = input.ReasonCode
        });
        // Every fact is read, then filtered in memory; the unfiltered list is kept because global
        // totals and counts are taken from it.
        var facts = await ReadFacts(scope.Keyword, ct);
        var filtered = facts.Where(f => f.Matches(scope)).ToList();
        // Clamps the requested page to the last page, with an empty result still on page 1.
        // Example: 45 matches at size 20 give 3 pages, so page 7 becomes 3.
        var pageIndex = Math.Min(input.PageIndex, Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)input.PageSize)));
        if (input.LocateTaskId is { } locate)
        {
            // A located task overrides the requested page. Example: position 45 at size 20 is page
            // 3. An id not in the filtered list keeps the clamped page.
            var locatedPosition = filtered.FindIndex(f => f.Id == locate);
            if (locatedPosition >= 0) pageIndex = (locatedPosition / input.PageSize) + 1;
        }
        var pageFacts = filtered.Skip((pageIndex - 1) * input.PageSize).Take(input.PageSize).ToList();
        var items = await ReadTasks(pageFacts, ct);
        return new PostParserTaskPage
        {
            Items = items,
            PageIndex = pageIndex,
            PageSize = input.PageSize,
            TotalCount = filtered.Count,
            GlobalTotal = facts.Count,
            // Counts are computed in the scope of all currently active filters except the
            // facet being rendered, so the StatusTabs show the true workload distribution
            // *under the current search/reason filter* — otherwise the tabs always read
            // "全部 14,904 / 待创建 0" when a search keyword hides those tasks, and users
            // never know there are other tasks to switch to.
            AttentionReasonCounts = facts.Where(f => f.MatchesKeyword && f.Group == "attention")
                .SelectMany(f => f.AttentionReasons)
                .GroupBy(r => r).ToDictionary(g => g.Key, g => g.Count()),
            StatusCounts = StatusGroups.ToDictionary(g => g, g => facts.Count(f => f.MatchesKeyword && f.Matches(
                new PostParserTaskFilterScope { Keyword = null, Status = g, ReasonCode = scope.ReasonCode }))),
            RunningStages = facts.Where(f => f.Group == "running")
                .GroupBy(f => f.Stage ?? "running").ToDictionary(g => g.Key, g => g.Count()),
            RunningTaskId = facts.FirstOrDefault(f => f.Group == "running")?.Id,
            StartableCount = facts.Count(f => f.Startable),
            PendingHandoffCount = await EntityFrameworkQueryableExtensions.CountAsync(
                db.Set<Galtevel.Modules.Acquisition.Abstractions.Models.Db.AcquisitionHandoffDbModel>(),
                h => h.SourceModule == "postParser" && h.SourceKind == "task" &&
                     (h.Status == "queued" || h.Status == "prepared"),
                ct)
        };
    }
}
