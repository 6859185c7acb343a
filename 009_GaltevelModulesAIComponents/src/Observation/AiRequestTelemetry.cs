/*
 * Builds and sends one "ai_request_completed" telemetry event for a single AI request. It maps the
 * provider and feature enums to fixed lowercase names and attaches the duration and token counts.
 * Both entry points swallow every exception, so reading the actor or sending the event cannot
 * affect the caller. With a null telemetry sink, no properties are built at all.
 */
using System.Diagnostics;
using Galtevel.Abstractions.Components.Telemetry;
using Galtevel.Modules.AI.Models.Domain;

namespace Galtevel.Modules.AI.Components.Observation;

internal static class AiRequestTelemetry
{
    /// <summary>
    /// Any exception thrown while reading the current actor is treated as no actor, so callers can
    /// resolve it before a request without guarding the call.
    /// </summary>
    internal static TelemetryActor? Actor(ITelemetryActorAccessor? accessor)
    {
        try
        {
            return accessor?.CurrentActor;
        }
        catch
        {
            return null;
        }
    }

    internal static void Track(
        IProductTelemetry? telemetry,
        TelemetryActor? actor,
        AiProviderKind provider,
        AiFeature? feature,
        string requestKind,
        string outcome,
        long started,
        string attemptId,
        bool streaming,
        Microsoft.Extensions.AI.UsageDetails? usage = null
    )
    {
        if (telemetry == null)
        {
            return;
        }

        try
        {
            // duration_ms is the time from the Stopwatch timestamp in started until now, truncated
            // to whole milliseconds. token_usage_available is true when any count is non-null,
            // even a negative one. For example, usage with InputTokenCount of -1 reports
            // availability but adds no input_tokens key.
            var properties = new Dictionary<string, object?>
            {
                ["provider_type"] = ProviderName(provider),
                ["ai_feature"] = FeatureName(feature, requestKind),
                ["request_kind"] = requestKind,
                ["outcome"] = outcome,
                ["duration_ms"] = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                ["attempt_id"] = attemptId,
                ["is_streaming"] = streaming,
                ["token_usage_available"] = usage?.InputTokenCount is not null ||
                    usage?.OutputTokenCount is not null ||
                    usage?.TotalTokenCount is not null
            };
            // Each count gets its own key only when it is present and non-negative, so an unknown
            // count shows up as a missing key rather than a null or a zero.
            if (usage?.InputTokenCount is >= 0)
            {
                properties["input_tokens"] = usage.InputTokenCount;
            }

            if (usage?.OutputTokenCount is >= 0)
            {
                properties["output_tokens"] = usage.OutputTokenCount;
            }

            if (usage?.TotalTokenCount is >= 0)
            {
                properties["total_tokens"] = usage.TotalTokenCount;
            }

            telemetry.Track(
                "ai_request_completed",
                properties,
                actor
            );
        }
        catch
        {
            // 中文说明：遥测不得改变 AI 请求的成功、失败或取消语义。
        }
    }

    private static string ProviderName(AiProviderKind provider) => provider switch
    {
        AiProviderKind.OpenAI => "openai",
        AiProviderKind.Claude => "claude",
        AiProviderKind.Ollama => "ollama",
        AiProviderKind.DashScope => "dashscope",
        AiProviderKind.Gemini => "gemini",
        AiProviderKind.StableDiffusionWebUI => "stable_diffusion_webui",
        AiProviderKind.ComfyUI => "comfyui",
        AiProviderKind.HttpCustom => "http_custom",
        _ => "unknown"
    };

    private static string FeatureName(AiFeature? feature, string requestKind)
    {
        // An "aigc" request kind overrides the feature, so such a request is reported as aigc even
        // when a feature is given. Otherwise a null or unlisted feature becomes "unknown".
        if (string.Equals(requestKind, "aigc", StringComparison.Ordinal))
        {
            return "aigc";
        }

        return feature switch
        {
            AiFeature.Default => "default",
            AiFeature.Enhancer => "enhancer",
            AiFeature.Translation => "translation",
            AiFeature.FileProcessor => "file_processor",
            AiFeature.PostParser => "post_parser",
            AiFeature.Chat => "chat",
            _ => "unknown"
        };
    }
}
