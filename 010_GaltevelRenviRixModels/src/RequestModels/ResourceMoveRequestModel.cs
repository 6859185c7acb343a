/*
 * Names the resources, by Ids, to move into a media library path.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Galtevel.RenviRix.Models.RequestModels
{
    public class ResourceMoveRequestModel
    {
        [Required]
        [BindRequired] public int[] Ids { get; set; }
        public int MediaLibraryId { get; set; }
        public bool IsLegacyMediaLibrary { get; set; }
        public string Path { get; set; }
    }
}
