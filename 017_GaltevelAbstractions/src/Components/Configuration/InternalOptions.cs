/*
 * Holds four fixed lists of lowercase, dot-prefixed extensions that sort files into image, video,
 * audio and text.
 */
namespace Galtevel.Abstractions.Components.Configuration;

/// <summary>The file extensions the program knows as media and text.</summary>
public static class InternalOptions
{
    /// <summary>
    /// Entries are lowercase with a leading dot, so an extension such as ".JPG" only matches
    /// through a case-insensitive comparison or after lowering.
    /// </summary>
    public static readonly string[] ImageExtensions =
        [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".avif", ".tif", ".tiff", ".ico", ".svg"];

    public static readonly string[] VideoExtensions =
        [".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".mpg", ".mpeg", ".ts", ".rmvb", ".rm", ".3gp"];

    public static readonly string[] AudioExtensions =
        [".mp3", ".flac", ".wav", ".aac", ".ogg", ".m4a", ".wma", ".ape", ".opus"];

    /// <summary>
    /// Subtitle and lyric formats (.srt, .ass, .lrc) count as text here, not as media.
    /// </summary>
    public static readonly string[] TextExtensions = [".txt", ".md", ".log", ".nfo", ".json", ".xml", ".srt", ".ass", ".lrc"];
}
