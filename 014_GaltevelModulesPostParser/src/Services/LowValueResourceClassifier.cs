/*
 * Source-generated regex that flags text describing low-value resources: subtitles, patches,
 * demos, partial content, or a missing base game.
 */
using System.Text.RegularExpressions;

namespace Galtevel.Modules.PostParser.Services;

public static partial class LowValueResourceClassifier
{
    /// <summary>
    /// English tokens must stand alone, so "demos" doesn't match.
    /// </summary>
    [GeneratedRegex("""(?:仅|只含|仅含|仅提供|仅分享|只有)?(?:字幕|汉化补丁|翻译补丁|补丁|差分|试玩版?|体验版|部分(?:内容|章节))|(?:不含|未含|没有)(?:游戏|音频)?本体|本体(?:不含|另下|自备|需另行获取)|(?<![\p{L}\p{N}])(?:lrc|srt|ass|ssa|vtt|subtitles?(?:[\s_-]+only)?|patch(?:[\s_-]+only)?|demo|trial|partial)(?![\p{L}\p{N}])""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 100)]
    public static partial Regex LowValuePattern();
}
