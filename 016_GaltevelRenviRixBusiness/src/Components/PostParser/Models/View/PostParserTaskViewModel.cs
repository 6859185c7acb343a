/*
 * Shapes a parser task for display, with its list group and attention reasons worked out beside
 * the stored fields, and pairs a background host's status with a copy of the lines it has logged.
 */
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain.Constants;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.View;

public record PostParserTaskViewModel
{
    public int Id { get; set; }
    public PostParserSource Source { get; set; }
    public string Link { get; set; } = "";
    public string? Title { get; set; }
    /// <summary>
    /// Holds the stored parsing state text that the background parser writes, such as pending,
    /// partial, complete or failed.
    /// </summary>
    public string ParsingState { get; set; } = "";
    public string? Group { get; set; }
    public List<string> AttentionReasons { get; set; } = [];
    public DateTime CreatedAt { get; set; }
    public DateTime? ParsedAt { get; set; }
    public string? Error { get; set; }
    /// <summary>The stored results per target, as JSON text.</summary>
    public Dictionary<PostParseTarget, string?>? Results { get; set; }
}

/// <summary>A background host's status and the lines it has logged.</summary>
public record StatusWithLog
{
    public BTaskStatus Status { get; set; }
    public List<string> Log { get; set; } = [];
}
