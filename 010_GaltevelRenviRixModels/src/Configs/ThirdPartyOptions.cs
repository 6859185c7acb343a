namespace Galtevel.RenviRix.Models.Configs;

/// <summary>Settings shared by the third-party site clients; the post parser takes them and reads none yet.</summary>
public class ThirdPartyOptions;
