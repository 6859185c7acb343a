/*
 * Carries a single flag that gives the requested paused state.
 */
namespace Galtevel.Service.Models.Input.DataSync;

public record DataSyncPausedInputModel
{
    public bool Paused { get; set; }
}
