/*
 * Holds one resume action; when nothing sets it, the action stays Compensate.
 */
using Galtevel.Modules.DataSync.Services;

namespace Galtevel.Service.Models.Input.DataSync;

public record DataSyncLinkResumeInputModel
{
    public DataSyncResumeAction Action { get; set; } = DataSyncResumeAction.Compensate;
}
