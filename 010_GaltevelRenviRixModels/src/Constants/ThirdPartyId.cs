namespace Galtevel.RenviRix.Models.Constants;

/// <summary>The outside sites the program talks to.</summary>
public enum ThirdPartyId
{
    GoFile,
    Pixeldrain,
    GoogleDrive,
    Mega,
    Steam,
    DLsite,
    Bangumi,
    Bilibili,
    ExHentai,
    Pixiv,
    Fanbox,
    Fantia,
    Cien,
    Patreon
}
