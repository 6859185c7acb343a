/*
 * A link's text and URL; IsEmpty needs both to be null or empty.
 */
namespace Galtevel.Modules.StandardValue.Models.Domain;

public record LinkValue(string? Text, string Url)
{
    public bool IsEmpty => string.IsNullOrEmpty(Text) && string.IsNullOrEmpty(Url);
}
