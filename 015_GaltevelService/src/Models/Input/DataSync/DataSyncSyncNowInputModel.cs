/*
 * Holds only an optional link id, which is null when not supplied.
 */
namespace Galtevel.Service.Models.Input.DataSync;

public record DataSyncSyncNowInputModel
{
    public int? LinkId { get; set; }
}
