namespace Galtevel.Modules.Downloader.Cloud;

/// <summary>
/// A MEGA public link (mega.nz/file/HANDLE#KEY, mega.nz/folder/HANDLE#KEY, or the older
/// mega.nz/#!HANDLE!KEY and mega.nz/#F!HANDLE!KEY): the node handle it names.
/// </summary>
public sealed record MegaPublicShare(string Handle, bool IsFolder)
{
    /// <summary>MEGA's public API, which answers commands posted to it as a JSON array.</summary>
    public static readonly Uri MetadataEndpoint = new("https://g.api.mega.co.nz/cs");

    public static MegaPublicShare? Parse(Uri link)
    {
        if (link.IdnHost is not ("mega.nz" or "www.mega.nz" or "mega.co.nz" or "www.mega.co.nz"))
            return null;
        var path = link.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (path is ["file" or "folder", var handle, ..])
            return new MegaPublicShare(handle, path[0] == "folder");
        var fragment = link.Fragment.TrimStart('#').Split('!');
        return fragment is ["" or "F", var old, ..] && old.Length > 0 ? new MegaPublicShare(old, fragment[0] == "F") : null;
    }
}
