/*
 * Pairs a restore choice with a link id that is null when not supplied.
 */
using Galtevel.Modules.DataSync;

namespace Galtevel.Service.Models.Input.DataSync;

public record DataSyncRestoreChoiceInputModel
{
    public DataSyncRestoreChoice Choice { get; set; }
    public int? LinkId { get; set; }
}
