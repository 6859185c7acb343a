using System.Text.Encodings.Web;
using System.Text.Json;
using Galtevel.Modules.PostParser.Models.Domain;

namespace Galtevel.Modules.PostParser.Services;

/// <summary>
/// The JSON shape handed to the model. Instructions, the untrusted-data rule and the
/// output schema live in the prompt file, not here — this object holds only the capture.
/// </summary>
internal static class PostAnalysisText
{
    private static readonly JsonSerializerOptions Json = new()
    {
        // The payload carries Chinese and Japanese text. Escaping it as \uXXXX would
        // neither save tokens nor help the model — it only makes the JSON unreadable.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Every HTML field goes through the same choice between compacting and leaving the HTML as it
    /// is.
    /// </summary>
    public static string Render(PostContent content)
    {
        // A pasted fragment is NOT the post it was copied from, so this flag is computed
        // by the caller and passed down explicitly. It must never travel on the content
        // record — a capability bolted onto a value about the post would leak into the
        // next adapter that builds one.
        //
        // `pastedText` implies `untrustedHtml`: the page-wide trusted label covers the
        // POST's bodies but never the paste. So trusted HTML always has a
        // post behind it, and compacting it is safe.
        var wholeThingIsQuoted = string.Equals(content.Scope, "pastedText",
            StringComparison.OrdinalIgnoreCase);
        // When this is false, every HTML field passes through unchanged.
        var compactHtml = content.HtmlEncodingTrusted && !wholeThingIsQuoted;

        string RenderHtml(string html) => compactHtml ? PostAnalysisHtml.Render(html) : html;
        // The with-copy leaves the caller's comment untouched and replaces only Html.
        PostComment RenderComment(PostComment c) => c with { Html = RenderHtml(c.Html) };

        var text = RenderHtml(content.MainHtml);
        // Structured comments take precedence, and the plain HTML list is used only when there are
        // none. Both Selects are lazy, so RenderHtml runs while the payload is serialized. The
        // field is typed object because the two branches yield different sequence types.
        object comments = content.Comments.Count > 0
            ? content.Comments.Select(RenderComment)
            : content.CommentHtmlList.Select(RenderHtml);

        // `locks` and the note are NOT new fields: they are the existing
        // "Hidden content is unknown" rule with the unknowns enumerated and labelled.
        // Adding these values and saying nothing would make the model INVENT one.
        var locks = content.Locks
            .Where(l => !l.IsBought)
            .Select(l => new
            {
                blockId = l.BlockId,
                floor = l.Floor,
                context = l.ContextText,
                price = l.PriceText,
                currency = l.CurrencyName,
                note = "This is the visible label/context only. The hidden block has not been read."
            });

        // Property names become JSON keys exactly as written because the options set no naming
        // policy. An empty locks sequence still serializes as [].
        var payload = new
        {
            title = content.Title,
            bodyHtml = text,
            comments = comments,
            scope = content.Scope,
            sourceUrl = content.SourceUrl,
            locks = locks,
            known_limitations = "Only the captured content is available. Hidden content and later pages are unknown."
        };
        // No slot metadata is added here: the analyzer sends input_data as ONE Content
        // of ONE part, so `part` or slot wording would not describe the chunk.

        return JsonSerializer.Serialize(payload, Json);
    }
}
