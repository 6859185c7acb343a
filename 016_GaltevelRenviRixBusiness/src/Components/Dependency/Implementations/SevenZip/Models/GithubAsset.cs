/*
 * Maps one release asset from JSON, giving its file name and the URL its file is downloaded from.
 */
using Newtonsoft.Json;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.SevenZip.Models;

public class GithubAsset
{
    [JsonProperty("name")]
    public string Name { get; set; } = null!;

    [JsonProperty("browser_download_url")]
    public string BrowserDownloadUrl { get; set; } = null!;
}
