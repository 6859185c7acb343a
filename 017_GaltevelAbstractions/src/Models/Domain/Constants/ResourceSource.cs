namespace Galtevel.Abstractions.Models.Domain.Constants;

/// <summary>Platforms a resource can come from through a platform connector.</summary>
public enum ResourceSource
{
    ExHentai,
    EHentai,
    Galtevel
}
