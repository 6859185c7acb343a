/*
 * Reports one anonymous "download_completed" event per download attempt of each downloader
 * instance. Begin and Complete share per-instance state in a weak table keyed by the downloader,
 * so an entry can be collected along with its downloader. Begin opens an attempt, records a start
 * timestamp and captures the actor. Complete maps a terminal status to an outcome string and
 * tracks it once per attempt, adding the duration only when Begin ran first. Exceptions raised
 * while handling this state are swallowed.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Galtevel.Abstractions.Components.Telemetry;
using Galtevel.RenviRix.Business.Components.Downloader.Abstractions.Components;
using Galtevel.RenviRix.Business.Components.Downloader.Abstractions.Models.Constants;
using Galtevel.RenviRix.Models.Constants;

namespace Galtevel.RenviRix.Business.Components.Downloader.Services;

/// <summary>
/// 下载 attempt 的匿名使用统计埋点（模块内部）。各站点 Downloader 在
/// <see cref="IDownloader"/> 的状态流转处调用：启动 = 一次 attempt 开始，进入终态后耗时 +
/// outcome 恰好上报一次。
/// </summary>
internal static class DownloadRunTelemetry
{
    private sealed class Run
    {
        /// <summary>
        /// The initial id is only used when Complete runs without a prior Begin; Begin replaces it
        /// with a fresh one for each new attempt.
        /// </summary>
        public string AttemptId = Guid.NewGuid().ToString("D");
        public long? Started;
        public bool Completed;
        public TelemetryActor Actor;
    }

    /// <summary>
    /// The table does not keep downloaders alive, and GetValue runs its factory only for a key that
    /// has no entry yet.
    /// </summary>
    private static readonly ConditionalWeakTable<IDownloader, Run> Runs = new();

    /// <summary>
    /// 一次 attempt 开始。同一 downloader 实例反复经历 Init/Start... 这件事按「首次」判定：若上一次已完成
    /// 则开启新一次（同一任务删后重做），否则忽略后续 Init（避免每次 Start 都新开一次）。
    /// attempt 开始的瞬间锁定触发方的 actor（整个 attempt 用同一个）。
    /// </summary>
    internal static void Begin(IDownloader downloader, ITelemetryActorAccessor? accessor)
    {
        try
        {
            var run = Runs.GetValue(downloader, _ => new Run());
            lock (run)
            {
                // An attempt that has started but not completed ignores repeated Begin calls:
                // Begin, Begin keeps the first id and start time, while Begin, Complete, Begin
                // opens a second attempt.
                if (run is { Started: not null, Completed: false }) return;
                run.AttemptId = Guid.NewGuid().ToString("D");
                run.Started = Stopwatch.GetTimestamp();
                run.Completed = false;
                run.Actor = accessor?.CurrentActor;
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// 进入终态后上报 download_completed（每次恰好一次）。未经 <see cref="Begin"/> 的终态
    /// （如构造时即失败）上报时不带耗时。
    /// </summary>
    internal static void Complete(IDownloader downloader, DownloaderStatus status,
        DownloaderStopBy? stoppedBy, IProductTelemetry telemetry)
    {
        var outcome = status switch
        {
            DownloaderStatus.Complete => "success",
            DownloaderStatus.Failed => "failed",
            DownloaderStatus.Stopped => stoppedBy switch
            {
                DownloaderStopBy.ManuallyStop => "cancelled",
                DownloaderStopBy.Defer => "waiting",
                _ => "interrupted",
            },
            _ => null,
        };
        // Non-terminal statuses return before touching the state, so they cannot use up the
        // attempt's single report.
        if (outcome == null) return;
        try
        {
            // A Complete with no earlier Begin creates a Run whose Started is null, so the event
            // is sent without duration_ms.
            var run = Runs.GetValue(downloader, _ => new Run());
            lock (run)
            {
                // Only Begin clears this flag, so a second terminal status in the same attempt
                // sends nothing.
                if (run.Completed) return;
                run.Completed = true;
                var props = new Dictionary<string, object>
                {
                    ["outcome"] = outcome,
                    ["attempt_id"] = run.AttemptId,
                    ["download_source"] = downloader.ThirdPartyId switch
                    {
                        ThirdPartyId.Bilibili => "bilibili",
                        ThirdPartyId.ExHentai => "exhentai",
                        ThirdPartyId.Pixiv => "pixiv",
                        ThirdPartyId.Fanbox => "fanbox",
                        ThirdPartyId.Fantia => "fantia",
                        ThirdPartyId.Cien => "cien",
                        ThirdPartyId.Patreon => "patreon",
                        _ => "other",
                    },
                };
                if (run.Started is { } s)
                {
                    // Elapsed time is truncated to whole milliseconds, so 1234.9 ms is sent as
                    // 1234.
                    props["duration_ms"] = (long)Stopwatch.GetElapsedTime(s).TotalMilliseconds;
                }
                // The actor is the one captured at Begin; it is null if Begin never ran or had no
                // accessor.
                telemetry.Track("download_completed", props, run.Actor);
            }
        }
        catch
        {
            // ignore
        }
    }
}
