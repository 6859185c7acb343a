using Bootstrap.Models.ResponseModels;
using Galtevel.Abstractions.Services;
using Galtevel.RenviRix.Models.Constants.AdditionalItems;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Galtevel.Service.Controllers;

/// <summary>Adopts uploaded files into the resource the request's route names.</summary>
public sealed class FileController(IResourceService resources) : ControllerBase
{
    /// <summary>
    /// Saves the file into the resource's folder (for a file resource, the folder holding it)
    /// under a name no other file there has, and answers the saved path.
    /// </summary>
    [NonAction]
    public async Task<SingletonResponse<string>> UploadFile(IFormFile file)
    {
        var id = Convert.ToInt32(RouteData.Values["id"]);
        var resource = await resources.Get(id, ResourceAdditionalItem.None)
                       ?? throw new KeyNotFoundException($"No resource has id {id}.");
        if (!resource.HasLocalPath) throw new DirectoryNotFoundException("The resource has no folder on this machine.");
        var folder = Directory.Exists(resource.Path) ? resource.Path! : Path.GetDirectoryName(resource.Path)!;
        var name = Path.GetFileName(file.FileName);
        var target = Path.Combine(folder, name);
        for (var i = 1; System.IO.File.Exists(target); i++)
            target = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
        await using (var stream = new FileStream(target, FileMode.CreateNew))
            await file.CopyToAsync(stream, HttpContext.RequestAborted);
        return new SingletonResponse<string>(target);
    }
}
