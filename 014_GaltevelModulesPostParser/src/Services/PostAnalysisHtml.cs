using System.Net;
using System.Text.RegularExpressions;

namespace Galtevel.Modules.PostParser.Services;

/// <summary>
/// Compacts trusted post HTML for the model: scripts and styles go, links keep their address,
/// line breaks stay, other tags are dropped and runs of blanks are collapsed.
/// </summary>
internal static class PostAnalysisHtml
{
    public static string Render(string html)
    {
        var text = Regex.Replace(html ?? "", @"<(script|style)\b[^>]*>.*?</\1>", "",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        text = Regex.Replace(text, @"<a\b[^>]*\bhref\s*=\s*[""']([^""']*)[""'][^>]*>(.*?)</a>", "$2 ($1)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        text = Regex.Replace(text, @"<br\s*/?>|</(p|div|li|tr|h\d)>", "\n", RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", ""));
        text = Regex.Replace(text, @"[ \t\r\f\v]+", " ");
        return Regex.Replace(text, @"\s*\n\s*", "\n").Trim();
    }
}
