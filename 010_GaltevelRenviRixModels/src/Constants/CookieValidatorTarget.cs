namespace Galtevel.RenviRix.Models.Constants;

/// <summary>The sites whose cookies the program can check.</summary>
public enum CookieValidatorTarget
{
    BiliBili = 1
}
