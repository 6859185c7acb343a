// Stand-in for a BitTorrent engine, which no package registry serves. It fetches no pieces and
// talks to no peer or tracker: it reads a .torrent file's bencoded info (names and sizes) and
// completes only when all of the torrent's files are already present with their sizes in the
// destination; otherwise it fails, saying so. Magnet links and torrent URLs always fail here.
using System.Text;
using Galtevel.Modules.Downloader.Abstractions;
using Galtevel.Modules.Downloader.Models;

namespace TorrentEngine;

public sealed class StandInTorrentDownloader : ITorrentDownloader
{
    public async Task<TorrentDownloadResult> DownloadAsync(TorrentDownloadRequest request,
        Func<TorrentDownloadProgress, Task> progress, CancellationToken ct)
    {
        if (request.Metadata is null)
            throw new TorrentFileException(
                "This build has no BitTorrent engine: magnet links and torrent URLs cannot be fetched.");
        var info = Read(request.Metadata, out _) is Dictionary<string, object> torrent &&
                   torrent.GetValueOrDefault("info") is Dictionary<string, object> i
            ? i
            : throw new TorrentFileException("The torrent file has no info dictionary.");
        var name = Text(info.GetValueOrDefault("name")) ?? throw new TorrentFileException("The torrent has no name.");
        var directory = info.GetValueOrDefault("files") is List<object>
            ? Path.Combine(request.WorkingDirectory, name)
            : request.WorkingDirectory;
        var files = info.GetValueOrDefault("files") is List<object> list
            ? list.Cast<Dictionary<string, object>>().Select(f => (Path: Path.Combine(
                    [directory, ..((List<object>) f["path"]).Select(p => Text(p)!)]), Length: (long) f["length"]))
                .ToList()
            : [(Path.Combine(directory, name), (long) info["length"])];
        var total = files.Sum(f => f.Length);
        await progress(new TorrentDownloadProgress("Hashing", 0, 0, total, null, null));
        ct.ThrowIfCancellationRequested();
        if (files.Any(f => !File.Exists(f.Path) || new FileInfo(f.Path).Length != f.Length))
            throw new TorrentFileException(
                "This build has no BitTorrent engine: the torrent's pieces cannot be fetched and its files are not all present.");
        await progress(new TorrentDownloadProgress("Completed", 100, total, total, null, 0));
        return new TorrentDownloadResult(directory, files.Select(f => f.Path).ToArray());
    }

    private static string? Text(object? value) => value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : null;

    /// <summary>
    /// One bencoded value: integers as long, strings as byte[], lists and dictionaries (keys as
    /// UTF-8 text). Used is how many bytes it took.
    /// </summary>
    private static object Read(ReadOnlySpan<byte> data, out int used)
    {
        try
        {
            switch (data[0])
            {
                case (byte) 'i':
                    var end = data.IndexOf((byte) 'e');
                    used = end + 1;
                    return long.Parse(data[1..end]);
                case (byte) 'l' or (byte) 'd':
                    var items = new List<object>();
                    used = 1;
                    while (data[used] != (byte) 'e')
                    {
                        items.Add(Read(data[used..], out var n));
                        used += n;
                    }

                    used++;
                    return data[0] == (byte) 'l'
                        ? items
                        : items.Chunk(2).ToDictionary(p => Text(p[0])!, p => p[1]);
                default:
                    var colon = data.IndexOf((byte) ':');
                    var length = int.Parse(data[..colon]);
                    used = colon + 1 + length;
                    return data.Slice(colon + 1, length).ToArray();
            }
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or IndexOutOfRangeException
                                       or InvalidCastException or OverflowException)
        {
            throw new TorrentFileException("The torrent file is not valid bencode.");
        }
    }
}
