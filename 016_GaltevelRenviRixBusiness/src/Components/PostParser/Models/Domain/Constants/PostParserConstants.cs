namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain.Constants;

/// <summary>The site a parser task's link belongs to.</summary>
public enum PostParserSource
{
    SoulPlus = 1
}

/// <summary>What the parser extracts from a post.</summary>
public enum PostParseTarget
{
    DownloadInfo = 1
}
