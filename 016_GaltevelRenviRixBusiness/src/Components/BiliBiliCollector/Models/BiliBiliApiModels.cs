using Newtonsoft.Json;

namespace Galtevel.RenviRix.Business.Components.BiliBiliCollector.Models;

// The bilibili web API answers the collector reads, with only the fields it uses.

public class DataWrapper<T>
{
    [JsonProperty("code")]
    public int Code { get; set; }

    [JsonProperty("data")]
    public T Data { get; set; } = default!;
}

public class UserCredential
{
    [JsonProperty("user_info")]
    public UserInfoData? UserInfo { get; set; }

    public class UserInfoData
    {
        [JsonProperty("mid")]
        public long? Mid { get; set; }
    }
}

public class FavoritesList
{
    [JsonProperty("list")]
    public List<Favorites> List { get; set; } = [];
}

/// <summary>A favorites folder of the user.</summary>
public class Favorites
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; } = null!;

    [JsonProperty("media_count")]
    public int MediaCount { get; set; }
}

public class FavoriteItemSearchResponseData
{
    [JsonProperty("medias")]
    public List<FavoriteItem>? Medias { get; set; }

    [JsonProperty("has_more")]
    public bool HasMore { get; set; }
}

/// <summary>A post in a favorites folder.</summary>
public class FavoriteItem
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; } = null!;

    [JsonProperty("upper")]
    public Video.Upper Upper { get; set; } = null!;
}

/// <summary>A post (video) with its parts.</summary>
public class Video
{
    [JsonProperty("aid")]
    public int Aid { get; set; }

    [JsonProperty("pic")]
    public string Pic { get; set; } = null!;

    [JsonProperty("pages")]
    public List<VideoPart> Pages { get; set; } = [];

    /// <summary>The uploader.</summary>
    public class Upper
    {
        [JsonProperty("mid")]
        public long Mid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = null!;

        /// <summary>"mid - name": found again by its "mid - " prefix after a rename.</summary>
        [JsonIgnore]
        public string DirectoryName => $"{Mid} - {Name}";
    }

    public class VideoPart
    {
        [JsonProperty("cid")]
        public long Cid { get; set; }

        [JsonProperty("page")]
        public int Page { get; set; }

        [JsonProperty("part")]
        public string? Part { get; set; }
    }
}

/// <summary>The qualities a post part can be played in.</summary>
public class VideoSource
{
    [JsonProperty("support_formats")]
    public List<Format> SupportFormats { get; set; } = [];

    public class Format
    {
        [JsonProperty("quality")]
        public int Quality { get; set; }

        [JsonProperty("new_description")]
        public string Description { get; set; } = null!;
    }
}
