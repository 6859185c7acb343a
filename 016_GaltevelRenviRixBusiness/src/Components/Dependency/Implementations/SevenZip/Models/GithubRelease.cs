/*
 * Maps a release JSON object to its tag, an optional name and body text, and its list of assets.
 * Name and Body may be null, while TagName and Assets are declared non-nullable.
 */
using Newtonsoft.Json;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.SevenZip.Models;

public class GithubRelease
{
    [JsonProperty("tag_name")]
    public string TagName { get; set; } = null!;

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("body")]
    public string? Body { get; set; }

    [JsonProperty("assets")]
    public List<GithubAsset> Assets { get; set; } = null!;
}
