/*
 * Holds one parser task search: page 1 of 20 rows by default, plus optional keyword, status and
 * reason filters.
 */
namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Input;

public record PostParserTaskSearchInputModel
{
    public int PageIndex { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string? Keyword { get; set; }
    public string? Status { get; set; }
    public string? ReasonCode { get; set; }
}
