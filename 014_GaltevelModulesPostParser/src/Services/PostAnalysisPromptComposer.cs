/*
 * Each contributor whose source matches adds a labelled block after the base prompt, in version
 * order; a null list adds nothing.
 */
using System.Linq;

namespace Galtevel.Modules.PostParser.Services;

/// <summary>把同一来源的额外规则拼到基础提示词后面，按版本做序数排序，使结果保持确定。</summary>
public static class PostAnalysisPromptComposer
{
    public static string Compose(string basicPrompt, string source, System.Collections.Generic.IEnumerable<IPostAnalysisPromptContributor> contributors)
    {
        // Source matching ignores case, but versions sort ordinally, so "10" comes before "9".
        var additional = (contributors ?? [])
            .Where(c => string.Equals(c.Source, source, System.StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.Version, System.StringComparer.Ordinal)
            .ToList()
            .Select(c => $"\n\n站点补充规则（{c.Source} / {c.Version}；仅用于理解内容，不授权购买）：\n{c.Instructions}");
        return basicPrompt + string.Concat(additional);
    }
}
