/*
 * Exposes HTTP endpoints that search parser tasks, delete them by source and link, and read or
 * drive the lifecycle of the hosted parser service. Search endpoints convert the query model to a
 * domain model, pass it to the task service with the request-abort token, and return only the
 * items of the resulting page. Status, start, pause and stop calls go straight to the hosted
 * service instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galtevel.RenviRix.Business.Components.PostParser.Extensions;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain.Constants;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Input;
using Galtevel.RenviRix.Business.Components.PostParser.Models.View;
using Galtevel.RenviRix.Business.Components.PostParser.Services;
using Galtevel.Infrastructures.Components.Orm;
using Bootstrap.Models.ResponseModels;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.RenviRix.Business.Components.PostParser.Controllers;

[Route("~/post-parser")]
public class PostParserController(PostParserHostedService parserService, IPostParserTaskService taskService)
    : Controller
{
    [HttpGet("tasks")]
    [SwaggerResponse(StatusCodes.Status200OK, type: typeof(List<PostParserTaskViewModel>))]
    [SwaggerOperation(OperationId = "GetPostParserTasks")]
    [ProcessDbCancellation]
    public async Task<ListResponse<PostParserTaskViewModel>> List([FromQuery] PostParserTaskSearchInputModel model)
    {
        // Only the page's Items are kept, so any paging totals from SearchPage are dropped;
        // RequestAborted lets the search stop if the client disconnects.
        var tasks = (await taskService.SearchPage(model.ToDomainModel(), HttpContext.RequestAborted)).Items;

        return new ListResponse<PostParserTaskViewModel>(tasks.Select(t => t.ToViewModel()));
    }

    [HttpGet("tasks/grouped-by-link")]
    [SwaggerResponse(StatusCodes.Status200OK, type: typeof(Dictionary<string, List<PostParserTaskViewModel>>))]
    [SwaggerOperation(OperationId = "GetPostParserTasksGroupedByLink")]
    [ProcessDbCancellation]
    public async Task<SingletonResponse<Dictionary<string, List<PostParserTaskViewModel>>>> ListGroupedByLink(
        [FromQuery] PostParserTaskSearchInputModel model)
    {
        var tasks = (await taskService.SearchPage(model.ToDomainModel(), HttpContext.RequestAborted)).Items;

        // Tasks sharing a link end up in one list, e.g. tasks t1 and t2 on link "a" and t3 on "b"
        // give {"a": [t1, t2], "b": [t3]}; order within each list follows the page order.
        return new SingletonResponse<Dictionary<string, List<PostParserTaskViewModel>>>(tasks.GroupBy(t => t.Link)
            .ToDictionary(d => d.Key, d => d.Select(v => v.ToViewModel()).ToList()));
    }

    [HttpPost("tasks/delete-by-links")]
    [SwaggerResponse(StatusCodes.Status200OK)]
    [SwaggerOperation(OperationId = "DeletePostParserTasksByLinks")]
    [ProcessDbCancellation]
    public async Task<BaseResponse> DeleteByLinks([FromBody] DeletePostParserTasksByLinksInput input)
    {
        // An empty link list skips the service call entirely but still answers Ok, so a caller
        // cannot tell whether anything was removed.
        if (input.Links.Any())
        {
            // A task is removed only when both its source and its link match, so the same link
            // under another source is kept.
            await taskService.RemoveByLinks(task => task.Source == input.Source && input.Links.Contains(task.Link));
        }

        return BaseResponse.Ok;
    }

    [HttpGet("status")]
    [SwaggerResponse(StatusCodes.Status200OK, type: typeof(StatusWithLog))]
    [SwaggerOperation(OperationId = "GetPostParserTaskHostStatus")]
    public async Task<SingletonResponse<StatusWithLog>> GetStatus()
    {
        // Status and Log are read from the hosted service at call time as a snapshot; nothing here
        // waits for them to change.
        return new SingletonResponse<StatusWithLog>(new StatusWithLog
        {
            Status = parserService.Status,
            Log = parserService.Log
        });
    }

    [HttpPost("start")]
    [SwaggerResponse(StatusCodes.Status200OK)]
    [SwaggerOperation(OperationId = "StartPostParserTasks")]
    public async Task<BaseResponse> Start()
    {
        // Ok is returned only after the service's Start task completes; an exception from it
        // propagates instead.
        await parserService.Start();
        return BaseResponse.Ok;
    }

    [HttpPost("pause")]
    [SwaggerResponse(StatusCodes.Status200OK)]
    [SwaggerOperation(OperationId = "PausePostParserTasks")]
    public async Task<BaseResponse> Pause()
    {
        await parserService.Pause();
        return BaseResponse.Ok;
    }

    [HttpPost("stop")]
    [SwaggerResponse(StatusCodes.Status200OK)]
    [SwaggerOperation(OperationId = "StopPostParserTasks")]
    public async Task<BaseResponse> Stop()
    {
        await parserService.Stop();
        return BaseResponse.Ok;
    }
}

/// <summary>
/// Body for delete-by-links; Links defaults to an empty list, so a body without it turns into a
/// no-op rather than a null.
/// </summary>
public record DeletePostParserTasksByLinksInput
{
    public PostParserSource Source { get; set; }
    public List<string> Links { get; set; } = [];
}
