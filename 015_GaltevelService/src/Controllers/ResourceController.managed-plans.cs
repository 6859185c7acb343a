/*
 * Input naming one resource and its media library ids; the list defaults to empty.
 */
using System.Collections.Generic;

namespace Galtevel.Service.Controllers;

public class EnsureMappingsInput
{
    public int ResourceId { get; set; }
    public List<int> MediaLibraryIds { get; set; } = [];
}
