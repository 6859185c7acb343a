/*
 * Downloads videos from a user's bilibili favorites folders to disk, and can then move the
 * collected items into an archive folder. The public Collect first calls GetFavorites, which reads
 * the folder list and also creates the cookie-carrying Source HTTP client that later calls reuse.
 * The private Collect then pages through each folder, asks the view and playurl endpoints about
 * each new post, and runs an external downloader executable for every video part into a temp
 * directory. The results are moved into a per-post directory together with a cover image. Progress
 * lives in one shared object, created on first update and pushed to OnProgressChange subscribers
 * after each change, and Validate reuses GetFavorites to check a cookie.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.RenviRix.Business.Components.BiliBiliCollector.Models;
using Galtevel.RenviRix.Models.Constants;
using Bootstrap.Components.Logging.LogService.Services;
using Bootstrap.Components.Miscellaneous.ResponseBuilders;
using Bootstrap.Extensions;
using Bootstrap.Models.ResponseModels;
using CliWrap;
using CliWrap.Buffered;
using CsQuery.ExtensionMethods;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Galtevel.RenviRix.Business.Components.BiliBiliCollector
{
    public class SimpleBiliBiliFavoritesCollector : ICookieValidator
    {
        /// <summary>
        /// At most one cached client per ClientType, so two in all; an entry is replaced whenever
        /// GetClient is given a non-empty cookie.
        /// </summary>
        private readonly Dictionary<ClientType, HttpClient> _clients = new();
        private readonly ILogger<SimpleBiliBiliFavoritesCollector> _logger;
        /// <summary>
        /// Created lazily by UpdateProgress and kept across calls on the same instance, so counters
        /// such as TotalCount keep adding up if Collect runs more than once.
        /// </summary>
        private BiliBiliFavoritesCollectProgress? _progress;

        public SimpleBiliBiliFavoritesCollector(ILogger<SimpleBiliBiliFavoritesCollector> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Applies the change to the shared progress object and then awaits the subscribers in
        /// sequence, so a slow handler delays the download loop that reported the change.
        /// </summary>
        private async Task UpdateProgress(Action<BiliBiliFavoritesCollectProgress> update)
        {
            update(_progress ??= new BiliBiliFavoritesCollectProgress());
            if (OnProgressChange != null)
            {
                await OnProgressChange(_progress);
            }
        }


        /// <summary>
        /// Looks in rootPath for the first directory whose name starts with the upper's Mid
        /// followed by " - ", renaming it to DirectoryName when the rest of the name differs. If
        /// none exists a new one is created, so one directory per Mid is kept even when the display
        /// name changes.
        /// </summary>
        private static DirectoryInfo EnsureUpperDirectoryExists(string rootPath, Models.Video.Upper upper)
        {
            var upperDirectory = new DirectoryInfo(rootPath).GetDirectories($"{upper.Mid}{" - "}*")
                .FirstOrDefault();

            var expectedUpperDirectoryPath = Path.Combine(rootPath, upper.DirectoryName);
            if (upperDirectory != null)
            {
                if (upperDirectory.Name != upper.DirectoryName)
                {
                    // DirectoryInfo.MoveTo also updates this instance, so the returned object
                    // points at the renamed path.
                    upperDirectory.MoveTo(expectedUpperDirectoryPath);
                }
            }
            else
            {
                upperDirectory = Directory.CreateDirectory(expectedUpperDirectoryPath);
            }

            return upperDirectory;
        }

        /// <summary>
        /// Returns the cached client for the type unless a non-empty cookie is supplied, in which
        /// case a fresh client with that cookie replaces it. Passing null therefore reuses whatever
        /// cookies the last caller set, which is why GetFavorites must run before the Source client
        /// is requested with null.
        /// </summary>
        private HttpClient GetClient(ClientType type, string? cookie)
        {
            if (!_clients.TryGetValue(type, out var client) || cookie.IsNotEmpty())
            {
                var cc = new CookieContainer();
                // Each "name=value" pair separated by ';' becomes a cookie scoped to
                // .bilibili.com; a pair with no value makes parts[1] throw, and that pair is only
                // logged and skipped.
                cookie?.Split(';', StringSplitOptions.RemoveEmptyEntries).ForEach(t =>
                {
                    try
                    {
                        var parts = t.Trim().Split('=', StringSplitOptions.RemoveEmptyEntries);
                        var key = parts[0];
                        var value = parts[1];
                        cc.Add(new Cookie(key, value, null, ".bilibili.com"));
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, $"Bad cookie: {t}");
                    }
                });
                _clients[type] = client = new HttpClient(new HttpClientHandler {CookieContainer = cc});
                client.DefaultRequestHeaders.UserAgent.ParseAdd(
                    "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/87.0.4280.141 Safari/537.36");
            }

            return client;
        }

        /// <summary>
        /// Resolves the user's mid from a passport login endpoint using the cookie, then lists
        /// every folder that mid created. It throws when the response carries no mid, which is what
        /// Validate relies on.
        /// </summary>
        public async Task<List<Favorites>> GetFavorites(string cookie)
        {
            var sourceClient = GetClient(ClientType.Source, cookie);
            var userCookieRsp =
                await sourceClient.GetStringAsync(
                    "https://passport.bilibili.com/login/app/third?appkey=APP_KEY_PLACEHOLDER&api=https%3A%2F%2Fwww.mcbbs.net%2Ftemplate%2Fmcbbs%2Fimage%2Fspecial_photo_bg.png&sign=SIGN_PLACEHOLDER");
            var mid = JsonConvert.DeserializeObject<DataWrapper<UserCredential>>(userCookieRsp).Data?.UserInfo?.Mid;
            if (!mid.HasValue)
            {
                throw new Exception($"Can not get mid from cookie, please make sure cookie is correct");
            }

            var favoritesRsp2 =
                await sourceClient.GetStringAsync(
                    "https://api.bilibili.com/x/v3/fav/folder/created/list-all?up_mid={mid}&jsonp=jsonp"
                        .Replace("{mid}", mid.ToString()!));
            return JsonConvert.DeserializeObject<DataWrapper<FavoritesList>>(favoritesRsp2).Data.List;
        }

        /// <summary>
        /// Moves every item from one folder into another, 20 per request, after checking that both
        /// ids are among the cookie owner's folders; bad ids return a bad-request response instead
        /// of throwing.
        /// </summary>
        public async Task<BaseResponse> MoveFavResources(string cookie, int srcFavId, int dstFavId,
            CancellationToken ct)
        {
            if (srcFavId == dstFavId)
            {
                return BaseResponseBuilder.BuildBadRequest("srcFavId can not be equal to dstFavId");
            }

            var favs = await GetFavorites(cookie);
            if (favs.FirstOrDefault(t => t.Id == srcFavId) == null)
            {
                return BaseResponseBuilder.BuildBadRequest($"Can not find source favorites with id: {srcFavId}");
            }

            if (favs.FirstOrDefault(t => t.Id == dstFavId) == null)
            {
                return BaseResponseBuilder.BuildBadRequest($"Can not find source favorites with id: {dstFavId}");
            }

            // The URL is built once for page 1 and never advanced: each batch is moved out of the
            // source folder, so fetching page 1 again yields the next items until the folder is
            // empty.
            var page = 1;
            var url =
                "https://api.bilibili.com/x/v3/fav/resource/list?media_id={mediaId}&pn={page}&ps=20&keyword=&order=mtime&type=0&tid=0&platform=web&jsonp=jsonp"
                    .Replace("{mediaId}", srcFavId.ToString()).Replace("{page}", page.ToString());
            while (true)
            {
                var favResourcesRspStr = await GetClient(ClientType.Source, null).GetStringAsync(url, ct);
                var favResourcesRsp =
                    JsonConvert.DeserializeObject<DataWrapper<FavoriteItemSearchResponseData>>(favResourcesRspStr)
                        .Data;
                // Waits one second between list requests, and cancellation through ct also ends
                // this wait.
                await Task.Delay(1000, ct);
                // Stops only when the server reports no further pages and this page has no items;
                // a page with items is always moved first.
                if (!favResourcesRsp.HasMore && (favResourcesRsp.Medias == null || !favResourcesRsp.Medias.Any()))
                {
                    break;
                }

                var resourceIds = favResourcesRsp.Medias.Select(t => t.Id).ToArray();
                await MoveFavResources(cookie, srcFavId, dstFavId, resourceIds, ct);
            }

            return BaseResponseBuilder.Ok;
        }

        /// <summary>
        /// Sends one move request for the given item ids. The bili_jct cookie value is required as
        /// the csrf field, so a cookie without it throws before any request is made.
        /// </summary>
        private async Task MoveFavResources(string cookie, int srcFavId, int dstFavId, int[] resourceIds,
            CancellationToken ct)
        {
            // Splits the cookie on ';' and '=' and takes the value of the first bili_jct entry,
            // e.g. "a=1; bili_jct=xyz" gives "xyz".
            var biliJct = cookie.Split(';', StringSplitOptions.None).Select(t => t.Trim()).Select(t => t.Split('='))
                .FirstOrDefault(t => t[0] == "bili_jct")?[1];
            if (biliJct.IsNullOrEmpty())
            {
                throw new Exception("Can not find bili_jct in cookie");
            }

            var dic = new List<(string key, object? value)>
            {
                ("src_media_id", srcFavId),
                ("tar_media_id", dstFavId),
                ("platform", "web"),
                ("jsonp", "jsonp"),
                ("csrf", biliJct)
            }.ToList();
            // Each id gets the ":2" suffix and the ids are joined by commas, so ids 11 and 12
            // become "11:2,12:2".
            dic.Add(("resources", string.Join(',', resourceIds.Select(t => $"{t}:2"))));

            var res = await GetClient(ClientType.Source, cookie).PostAsync(
                "https://api.bilibili.com/x/v3/fav/resource/move",
                new FormUrlEncodedContent(
                    dic.Select(t => new KeyValuePair<string, string?>(t.key, t.value?.ToString()))), ct);
            if (res.IsSuccessStatusCode)
            {
                var rspStr = await res.Content.ReadAsStringAsync(ct);
                var rsp = JsonConvert.DeserializeObject<DataWrapper<int>>(rspStr);
                // Success needs both an HTTP success status and a body whose Code and Data are 0;
                // anything else throws with the raw body or the status code.
                if (rsp.Code == 0 && rsp.Data == 0)
                {
                    return;
                }

                throw new Exception($"Bad bilibili response: {rspStr}");
            }

            throw new Exception($"Bad bilibili response: ({(int) res.StatusCode}){res.StatusCode}");
        }

        public event Func<BiliBiliFavoritesCollectProgress, Task>? OnProgressChange;

        /// <summary>
        /// The directory name identifies a post uniquely through upper id and aid, e.g. upId 5,
        /// name "Kai", aid 42, title "Demo" gives "[5][Kai][A42]Demo". Characters invalid in file
        /// names are removed afterwards.
        /// </summary>
        private static string CreatePostDirectory(long upId, string upName, int aid, string title)
        {
            return $"[{upId}][{upName}][A{aid}]{title}".RemoveInvalidFileNameChars();
        }

        /// <summary>
        /// The extension may arrive with or without a leading dot; ".jpg" and "jpg" both give
        /// "cover.jpg".
        /// </summary>
        private static string BuildCoverName(string extension)
        {
            return $"cover.{extension.TrimStart('.')}".RemoveInvalidFileNameChars();
        }

        /// <summary>
        /// Builds the final name of a downloaded part. For cid 123, quality 80 "1080P", page 2 and
        /// part "Intro" it gives "[C123-Q80]P2 - Intro - 1080P", while a single-part video without
        /// page or name gives "[C123-Q80]1080P".
        /// </summary>
        private static string BuildVideoFilenameWithoutExtension(long cid, int qualityId, string qualityName,
            int? partPage = null, string? partName = null)
        {
            var segments = new List<string>();
            if (partPage.HasValue)
            {
                segments.Add($"P{partPage}");
            }

            if (partName.IsNotEmpty())
            {
                segments.Add(partName!);
            }

            segments.Add(qualityName);
            var filename = string.Join(" - ", segments);
            return $"[C{cid}-Q{qualityId}]{filename}".RemoveInvalidFileNameChars();
        }

        /// <summary>
        /// Same scheme as the final name but without the part title, e.g. "[C123-Q80]P2 - 1080P".
        /// After the download, files in the temp directory are matched against this exact name
        /// without extension.
        /// </summary>
        private static string BuildTempVideoFilenameWithoutExtension(long cid, int qualityId, string qualityName,
            int? partPage = null)
        {
            var segments = new List<string>();
            if (partPage.HasValue)
            {
                segments.Add($"P{partPage}");
            }

            segments.Add(qualityName);
            var filename = string.Join(" - ", segments);
            return $"[C{cid}-Q{qualityId}]{filename}".RemoveInvalidFileNameChars();
        }

        /// <summary>
        /// Downloads every post of the given folders that has no directory yet under rootPath, so
        /// an existing post directory counts as already done. The temp directory is removed in the
        /// finally block whether the run succeeds, fails or is cancelled.
        /// </summary>
        private async Task Collect(string annieOrLuxPath, string rootPath, string? downloadUserCookie,
            IEnumerable<Favorites> favorites, CancellationToken ct)
        {
            Directory.CreateDirectory(rootPath);
            var tempDirectory = Path.Combine(rootPath, "temp");
            Directory.CreateDirectory(tempDirectory);
            // With a null cookie this reuses the cached Download client, or creates one with no
            // cookies if none exists.
            var downloadUserClient = GetClient(ClientType.Download, downloadUserCookie);

            try
            {
                foreach (var f in favorites)
                {
                    await UpdateProgress(t =>
                    {
                        t.FavoriteName = f.Title;
                        // TotalCount is increased by each folder's MediaCount before its pages are
                        // read, so the total is known one folder at a time.
                        t.TotalCount += f.MediaCount;
                    });

                    var page = 1;
                    while (true)
                    {
                        var postsUrl =
                            "https://api.bilibili.com/x/v3/fav/resource/list?media_id={mediaId}&pn={page}&ps=20&keyword=&order=mtime&type=0&tid=0&platform=web&jsonp=jsonp"
                                .Replace("{mediaId}", f.Id.ToString()).Replace("{page}", page.ToString());
                        var postsRsp =
                            JsonConvert.DeserializeObject<DataWrapper<FavoriteItemSearchResponseData>>(
                                    await GetClient(ClientType.Source, null).GetStringAsync(postsUrl, ct))
                                .Data;
                        // Posts carrying the fixed title that marks an unavailable entry are
                        // counted as invalid and excluded from downloading.
                        var invalidPosts = postsRsp.Medias.Where(t => t.Title == "已失效视频").ToList();
                        var posts = postsRsp.Medias.Except(invalidPosts).ToList();
                        var postDirectoryMap = posts.ToDictionary(a => a,
                            a => new DirectoryInfo(Path.Combine(rootPath,
                                CreatePostDirectory(a.Upper.Mid, a.Upper.Name, a.Id, a.Title))).FullName);
                        // Only posts whose directory does not exist yet are downloaded; the rest
                        // are added to DoneCount straight away.
                        var newPosts = postDirectoryMap.Where(a => !Directory.Exists(a.Value)).ToList();
                        await UpdateProgress(a =>
                        {
                            a.DoneCount += postDirectoryMap.Count - newPosts.Count;
                            a.InvalidCount += invalidPosts.Count;
                        });

                        foreach (var (m, postDirectory) in newPosts)
                        {
                            var postInfo =
                                JsonConvert.DeserializeObject<DataWrapper<Models.Video>>(
                                        await downloadUserClient.GetStringAsync(
                                            "https://api.bilibili.com/x/web-interface/view?aid={aid}&jsonp=json"
                                                .Replace("{aid}", m.Id.ToString()),
                                            ct))
                                    .Data;
                            // The directory is created before any download, so it also marks the
                            // post as collected once the try block completes.
                            Directory.CreateDirectory(postDirectory);
                            await UpdateProgress(t =>
                            {
                                t.PostName = $"{m.Upper.Name} - {m.Title}";
                                t.PostPercentage = 0;
                            });
                            try
                            {
                                // Pages are numbered from 1 here because the loop counter is also
                                // the "p" parameter of the video URL and the base of the progress
                                // calculation.
                                for (var i = 1; i <= postInfo.Pages.Count; i++)
                                {
                                    var videoPart = postInfo.Pages[i - 1];
                                    var videoSource =
                                        JsonConvert
                                            .DeserializeObject<DataWrapper<Models.VideoSource>>(
                                                await downloadUserClient.GetStringAsync(
                                                    "https://api.bilibili.com/x/player/playurl?avid={aid}&cid={cid}&bvid=&qn=16&type=&otype=json&fourk=1&fnval=16"
                                                        .Replace("{aid}", postInfo.Aid.ToString())
                                                        .Replace("{cid}", videoPart.Cid.ToString()), ct))
                                            .Data;
                                    // Takes the format with the highest Quality value among those
                                    // the server reports for this part.
                                    var quality = videoSource.SupportFormats.MaxBy(t => t.Quality);
                                    var hasMultipleParts = postInfo.Pages.Count > 1;
                                    var tempFilenameWithoutExtension =
                                        BuildTempVideoFilenameWithoutExtension(videoPart.Cid, quality.Quality,
                                            quality.Description,
                                            hasMultipleParts ? videoPart.Page : null);
                                    var url = "https://www.bilibili.com/video/av{aid}?p={part}"
                                        .Replace("{aid}", postInfo.Aid.ToString())
                                        .Replace("{part}", i.ToString());
                                    // "-c" passes the download cookie, "-o" the temp directory and
                                    // "-O" the file name without extension; WithArguments escapes
                                    // each element.
                                    var args = new[]
                                    {
                                        "-c", downloadUserCookie!, "-C", "-n", "1",
                                        "-o", tempDirectory, "-O",
                                        tempFilenameWithoutExtension, url
                                    };

                                    var progressRegex = new Regex("(\\d+\\.\\d+)%");
                                    // Copied into a separate local used by the output delegate
                                    // below, so the percentage is computed from this part's own
                                    // number.
                                    double i1 = i;
                                    var annieErrorSb = new StringBuilder();
                                    var output = new StringBuilder();
                                    var res = await Cli.Wrap(annieOrLuxPath)
                                        .WithValidation(CommandResultValidation.None)
                                        .WithArguments(args, true)
                                        .WithStandardOutputPipe(PipeTarget.ToDelegate(
                                            async str =>
                                            {
                                                var m = progressRegex.Match(str);
                                                if (m.Success)
                                                {
                                                    var currentVideoPartPercentage =
                                                        double.Parse(m.Groups[1].Value);
                                                    // Combines finished parts with the current part's
                                                    // share: with 4 parts, part 2 at 50.0% gives
                                                    // (1*100/4) + 50/4 = 37.5, truncated to 37.
                                                    var postPercentage = (int) ((i1 - 1) * 100 / postInfo.Pages.Count +
                                                                                currentVideoPartPercentage /
                                                                                postInfo.Pages.Count);
                                                    // Only increases are reported, so repeated or lower
                                                    // percentages from the tool do not move the progress
                                                    // backwards.
                                                    if (postPercentage > _progress?.PostPercentage)
                                                    {
                                                        await UpdateProgress(t => _progress!.PostPercentage =
                                                            postPercentage);
                                                    }
                                                }

                                                // Captures standard output from the first line
                                                // containing "error:" onwards, so the exception
                                                // below includes that line and everything printed
                                                // after it.
                                                if (annieErrorSb.Length > 0)
                                                {
                                                    annieErrorSb.Append(Environment.NewLine).Append(str);
                                                }
                                                else if (str.Contains("error:"))
                                                {
                                                    annieErrorSb.Append(str);
                                                }
                                            }, Encoding.UTF8))
                                        .WithStandardErrorPipe(PipeTarget.ToStringBuilder(output))
                                        .ExecuteAsync(ct);
                                    // Validation is turned off above, so a failing exit code does
                                    // not throw inside CliWrap and is turned into this exception
                                    // instead.
                                    if (res.ExitCode != 0)
                                    {
                                        throw new Exception(
                                            $"Annie error code: {res.ExitCode}, output: {Environment.NewLine}{annieErrorSb}");
                                    }

                                    var filenameWithoutExtension = BuildVideoFilenameWithoutExtension(videoPart.Cid,
                                        quality.Quality,
                                        quality.Description, hasMultipleParts ? videoPart.Page : null,
                                        hasMultipleParts ? videoPart.Part : null);
                                    // The tool may choose the extension itself, so every temp file
                                    // whose name without extension matches is moved and renamed
                                    // with its own extension kept.
                                    var tempFiles = Directory.GetFiles(tempDirectory)
                                        .Where(t => Path.GetFileNameWithoutExtension(t) ==
                                                    tempFilenameWithoutExtension);
                                    foreach (var tempFile in tempFiles)
                                    {
                                        var newFile = Path.Combine(postDirectory,
                                            filenameWithoutExtension + Path.GetExtension(tempFile));
                                        File.Move(tempFile, newFile);
                                    }
                                }

                                // The cover keeps the extension of the picture URL and is saved
                                // into the post directory after all parts have been downloaded.
                                var coverFilename = BuildCoverName(Path.GetExtension(postInfo.Pic));
                                var coverFile = Path.Combine(postDirectory, coverFilename);
                                var coverFileBytes = await downloadUserClient.GetByteArrayAsync(postInfo.Pic, ct);
                                await File.WriteAllBytesAsync(coverFile, coverFileBytes, ct);
                            }
                            catch
                            {
                                // clear useless directory
                                try
                                {
                                    // Removing the partly filled directory lets a later run treat
                                    // the post as new again; a failure while deleting is ignored
                                    // so the original exception is rethrown.
                                    Directory.Delete(postDirectory, true);
                                }
                                catch
                                {
                                }

                                throw;
                            }

                            // A post counts as done only after all its parts and its cover are
                            // written.
                            await UpdateProgress(t => t.DoneCount++);
                        }

                        // Pages advance until the server reports no more, and the next folder
                        // starts after that.
                        if (postsRsp.HasMore)
                        {
                            page++;
                            continue;
                        }

                        break;
                    }
                }
            }
            finally
            {
                Directory.Delete(tempDirectory, true);
            }
        }

        /// <summary>
        /// Downloads the selected folders, or all folders when targetFavoritesIds is null or empty,
        /// skipping folders with no items. When archiveFavoritesId is positive, the content of each
        /// downloaded folder is then moved into that folder.
        /// </summary>
        public async Task Collect(string annieOrLuxPath, string rootPath, string sourceUserCookie,
            string? downloadUserCookie, int[] targetFavoritesIds,
            int archiveFavoritesId, CancellationToken ct)
        {
            // Besides listing folders, this call sets up the Source client with sourceUserCookie,
            // which the private Collect and MoveFavResources later reuse through a null cookie.
            var favs = await GetFavorites(sourceUserCookie);
            var targetFavs =
                (targetFavoritesIds?.Any() == true ? favs.Where(t => targetFavoritesIds.Contains(t.Id)) : favs).Where(t => t.MediaCount > 0)
                .ToList();

            if (targetFavs.Any())
            {
                // Any exception from downloading propagates here, so no archive move happens after
                // a failed or cancelled collection.
                await Collect(annieOrLuxPath, rootPath, downloadUserCookie, targetFavs, ct);
                if (archiveFavoritesId > 0)
                {
                    foreach (var tf in targetFavs.Select(t => t.Id))
                    {
                        await MoveFavResources(sourceUserCookie, tf, archiveFavoritesId, ct);
                    }
                }
            }
        }


        /// <summary>
        /// Keeps the cookies of the account whose folders are read separate from those of the
        /// account used for downloading.
        /// </summary>
        enum ClientType
        {
            Source = 1,
            Download
        }

        public CookieValidatorTarget Target => CookieValidatorTarget.BiliBili;

        /// <summary>
        /// A cookie is accepted when GetFavorites succeeds with it; any exception becomes a
        /// bad-request response carrying the exception message.
        /// </summary>
        public async Task<BaseResponse> Validate(string cookie)
        {
            try
            {
                await GetFavorites(cookie);
                return BaseResponseBuilder.Ok;
            }
            catch (Exception e)
            {
                return BaseResponseBuilder.BuildBadRequest(e.Message);
            }
        }
    }
}
