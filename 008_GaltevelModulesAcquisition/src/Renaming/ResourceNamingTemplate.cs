/*
 * Parses a naming template of {field} tokens and renders file names from a suggestion's titles and
 * attributes. The constructor validates the target language and the template, throwing
 * ArgumentException with a code on bad input. It splits the literal text into a fixed prefix, one
 * Field per token and a trailing suffix. Each Field carries the separator before its token and any
 * bracket text around it. Render fills the fields in template order, drops blank and already used
 * values, and returns null when no title value is present.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Galtevel.Modules.Acquisition.Renaming;

/// <summary>
/// Compiled from a <see cref="ResourceNamingPreviewInput"/>; rendering returns the composed name or null.
/// </summary>
public sealed class ResourceNamingTemplate
{
    public const string Default = "{originalTitle}.{localizedTitle}.{attributes}";

    private static readonly Regex Token = new(@"\{(?<key>[A-Za-z]+)\}", RegexOptions.CultureInvariant);
    /// <summary>
    /// These are trimmed from the start of a separator when its field is the first text in the
    /// body, so a name never opens with a stray dot or dash.
    /// </summary>
    private static readonly char[] Separators = " ._,，、·・+&—–-".ToCharArray();
    /// <summary>
    /// Opening and Closing pair by position, so '(' closes only with ')' and '【' only with '】'.
    /// </summary>
    private const string Opening = "([（【《";
    private const string Closing = ")]）】》";
    private static readonly Regex Language = new(@"\A[a-z]{2,8}(?:-[a-z0-9]{1,8})*\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static IReadOnlyList<string> Fields { get; } =
    ["originalTitle", "localizedTitle", "attributes", "year", "season", "type", "seasonOrType", "technicalAttributes"];

    /// <summary>
    /// Null means use the Chinese title, "none" in any case means no localized title, and anything
    /// else is a key into LocalizedTitles.
    /// </summary>
    private readonly string _language;
    private readonly string _prefix;
    private readonly string _suffix;
    private readonly List<Field> _fields = [];

    internal ResourceNamingTemplate(ResourceNamingPreviewInput input)
    {
        _language = input.TargetLanguage?.Trim();
        if (_language is { Length: > 0 } &&
            (_language.Length > 64 || !Language.IsMatch(_language)))
        {
            throw new ArgumentException("RN_LANGUAGE");
        }
        // With no language given, IncludeChineseTitle alone decides whether a localized title is
        // used.
        if (string.IsNullOrEmpty(_language))
        {
            _language = input.IncludeChineseTitle ? null : "none";
        }

        var template = string.IsNullOrWhiteSpace(input.NameTemplate) ? Default : input.NameTemplate.Trim();
        // Keep the template short and free of characters that are invalid in file names.
        if (template.Length > 512 || template.Any(c => char.IsControl(c) || "/\\:*?\"<>|".Contains(c)))
            throw new ArgumentException("RN_TEMPLATE");

        var matches = Token.Matches(template).ToList();
        var position = 0;
        foreach (var match in matches)
        {
            var key = match.Groups["key"].Value;
            if (!Fields.Contains(key))
                throw new ArgumentException("RN_TEMPLATE");
            var before = template[position..match.Index];
            // A token may be wrapped in brackets, and the text before the opener is the separator.
            // For " ({season})" the separator is " ", Open is "(" and Close is ")".
            var bracket = UnclosedBracket(before);
            var separator = bracket < 0 ? before : before[..bracket];
            position = match.Index + match.Length;
            var open = "";
            if (bracket >= 0)
            {
                // The matching closer must come after the token with no braces or brackets in
                // between, so one bracket pair holds exactly one token.
                var end = template.IndexOf(Closing[Opening.IndexOf(before[bracket])], position);
                if (end < 0 ||
                    template[position..end].Any(c => c is '{' or '}' || Opening.Contains(c) || Closing.Contains(c)))
                    throw new ArgumentException("RN_TEMPLATE");
                open = template[position..(end + 1)];
                position = end + 1;
            }
            // Arguments follow the record's order, so the variable named open becomes Close.
            _fields.Add(new Field(separator, bracket >= 0 ? before[bracket..] : "", key, open));
        }
        _suffix = template[position..];
        if (UnclosedBracket(_suffix) >= 0)
            throw new ArgumentException("RN_TEMPLATE");
        // A template must contain at least one title field.
        if (!_fields.Any(f => f.Key is "originalTitle" or "localizedTitle"))
            throw new ArgumentException("RN_TEMPLATE");
        // Text before the first token becomes a prefix that is always emitted. Otherwise it would
        // be dropped along with an empty first field.
        _prefix = _fields[0].Separator;
        _fields[0] = _fields[0] with { Separator = "" };
    }

    private static int UnclosedBracket(string literal)
    {
        var open = -1;
        for (var index = 0; index < literal.Length; index++)
        {
            var c = literal[index];
            // Braces outside a letters-only token, such as "{x1}", are rejected here.
            if (c is '{' or '}') throw new ArgumentException("RN_TEMPLATE");
            if (Opening.Contains(c))
            {
                if (open >= 0) throw new ArgumentException("RN_TEMPLATE");
                open = index;
            }
            else if (Closing.Contains(c))
            {
                if (open < 0 || Closing.IndexOf(c) != Opening.IndexOf(literal[open]))
                    throw new ArgumentException("RN_TEMPLATE");
                open = -1;
            }
        }
        // The result is the index of an opener still left open, or -1 when the literal is
        // balanced.
        return open;
    }

    internal string Render(ResourceNamingSuggestion work)
    {
        if (string.IsNullOrWhiteSpace(work.OriginalTitle))
            return null;
        string localized = null;
        if (_language is null)
            localized = work.ChineseTitle;
        else if (!_language.Equals("none", StringComparison.OrdinalIgnoreCase))
            _ = work.LocalizedTitles?.TryGetValue(_language, out localized);

        // One set serves every field, so a value already emitted by an earlier field is skipped.
        // The match ignores case and uses the normalized form.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var body = new StringBuilder();
        var wantedHas = false;
        foreach (var field in _fields)
        {
            IReadOnlyList<string> values = field.Key switch
            {
                "originalTitle" => [work.OriginalTitle],
                "localizedTitle" => [localized],
                "year" => [work.Year],
                "season" => [work.Season],
                "type" => [work.Type],
                "seasonOrType" => [work.Season ?? work.Type],
                "technicalAttributes" => work.TechnicalAttributes ?? [],
                _ => work.Attributes
            };
            var wanted = values.Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(ResourceNamingService.FormatPart).Where(v => v.Length > 0).ToArray();
            // The title check runs before duplicates are removed, so a localized title equal to
            // the original still lets the name render.
            if (wanted.Length > 0 && field.Key is "originalTitle" or "localizedTitle")
                wantedHas = true;
            var output = wanted.Where(v => seen.Add(v.Normalize())).ToArray();
            if (output.Length == 0) continue;
            // When the body is empty, leading separator characters are trimmed. If the localized
            // title is missing, a following "." separator is not left dangling.
            body.Append(body.Length > 0 ? field.Separator : field.Separator.TrimStart(Separators));
            body.Append(field.Open).AppendJoin('.', output).Append(field.Close);
        }
        // Prefix and suffix are added only when some title field had a value.
        return wantedHas ? _prefix + body + _suffix : null;
    }

    private sealed record Field(string Separator, string Open, string Key, string Close);
}
