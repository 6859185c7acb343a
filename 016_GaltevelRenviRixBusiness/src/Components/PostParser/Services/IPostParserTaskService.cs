/*
 * Declares the parser task operations the rest of the program calls: reading one page of tasks,
 * and soft-deleting every task that a predicate selects.
 */
using System.Linq.Expressions;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services;

public interface IPostParserTaskService
{
    Task<PostParserTaskPage> SearchPage(PostParserTaskSearchInput input, CancellationToken ct);
    Task RemoveByLinks(Expression<Func<PostParserTaskDbModel, bool>> selector, CancellationToken ct = default);
}
