using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.AI;
using OpenAI.Chat;
using ChatMessage = Microsoft.Extensions.AI.ChatMessage;
using ChatResponseFormat = OpenAI.Chat.ChatResponseFormat;

namespace Galtevel.Modules.AI.Components.Providers.OpenAI;

/// <summary>
/// OpenAI 协议的 chat_template_kwargs 注入层。
///
/// vLLM / SGLang / LM Studio 等服务端支持通过 <c>chat_template_kwargs</c> 字段向 chat template
/// 注入自定义参数,典型用法是切换 GLM-4.5/4.6 这类 hybrid-reasoning 模型的 thinking 开关。
/// OpenAI SDK 没有对应的强类型属性 — 但提供了 <c>Patch</c> 这个 JSON
/// 逃生通道,直接写入请求体根路径 <c>$.chat_template_kwargs</c>。
///
/// 标准 <c>reasoning_effort</c> 字段在协议已有强类型表达,本 Client 的策略是:
/// - reasoning_effort = None:从 kwargs 删除 reasoning_effort,
///   同时把 SDK 的 reasoning effort 强制设为 None。
/// - 其他情况:保留 kwargs 中的 reasoning_effort 透传到模型,SDK 的 reasoning effort 设为 Low。
/// </summary>
internal sealed class OpenAIChatTemplateClient : DelegatingChatClient
{
    /// <summary>
    /// 约定键:传入方把 chat_template_kwargs 对象塞到 ChatOptions.AdditionalProperties["chat_template_kwargs"]。
    /// </summary>
    internal const string TemplateKwargsKey = "chat_template_kwargs";

    public OpenAIChatTemplateClient(IChatClient innerClient) : base(innerClient)
    {
    }

    public override Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        return base.GetResponseAsync(messages, ConfigureSdkOptions(options), cancellationToken);
    }

    public override IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        return base.GetStreamingResponseAsync(messages, ConfigureSdkOptions(options), cancellationToken);
    }

    /// <summary>
    /// 把 ChatOptions 中 chat_template_kwargs 的内容和当前请求所需的协议调整注入到 SDK raw options。
    /// Microsoft.Extensions.AI 命中已有的 RawRepresentationFactory 时会复用它返回的 ChatCompletionOptions,
    /// 我们基于它做包装:先读出已存在的 chat_template_kwargs,合并 per-call kwargs 后统一写回。
    /// </summary>
    private static ChatOptions? ConfigureSdkOptions(ChatOptions? options)
    {
        // Without the chat_template_kwargs key the options pass through untouched, so reasoning
        // effort, max tokens and response format are only adjusted when kwargs are supplied.
        if (options?.AdditionalProperties?.TryGetValue(TemplateKwargsKey, out var kwargs) != true)
        {
            return options;
        }

        // The caller's options are cloned so the wrapped factory is attached only to this
        // request's copy.
        var configured = options.Clone();
        var originalFactory = options.RawRepresentationFactory;

        configured.RawRepresentationFactory = client =>
        {
            // A factory from the caller is reused and its ChatCompletionOptions extended, so
            // settings it already made survive; without one a fresh instance is created.
            var sdkOptions = originalFactory?.Invoke(client) as ChatCompletionOptions
                             ?? new ChatCompletionOptions();

            // 1. 先读出 SDK 已经塞进去的 chat_template_kwargs
            JsonElement? existing = null;
            if (sdkOptions.Patch.TryGetJson("$.chat_template_kwargs"u8, out var existingBytes) && existingBytes is { } bytes)
            {
                using var doc = JsonDocument.Parse(bytes);
                // Clone is required because the parsed document is disposed at the end of this
                // block; a bare RootElement would point into released memory.
                existing = doc.RootElement.Clone();
            }

            // 2. 合并:existing + per-call kwargs(后者优先)
            var merged = MergeKwargs(existing, kwargs);

            // 协议策略:effort=None 表示显式关闭 thinking。
            // chat_template 只要检测到 reasoning_effort 字段,默认路径就会进入 CoT;
            // 因此 None 必须删掉该 kwarg,让模型先判断是否需要进入 thinking。
            // effort 有实际值时保留 reasoning_effort,交给模型/chat template 使用。
            if (configured.Reasoning?.Effort == ReasoningEffort.None)
            {
                // This runs after the merge, so a reasoning_effort from either the existing patch
                // or the per-call kwargs is dropped.
                merged.Remove("reasoning_effort");
            }

            sdkOptions.Patch.Set(
                "$.chat_template_kwargs"u8,
                JsonSerializer.SerializeToUtf8Bytes(merged));

            sdkOptions.ReasoningEffortLevel = configured.Reasoning?.Effort == ReasoningEffort.None
                ? ChatReasoningEffortLevel.None
                : ChatReasoningEffortLevel.Low;

            // MEAI 的 MaxOutputTokens maps to the OpenAI max_tokens field. This is a
            // generation budget, not required prompt budget; providers reject requests
            // whose prompt plus max_tokens exceeds the live context window.
            if (configured.MaxOutputTokens is { } requestedMaxOutputTokens && requestedMaxOutputTokens > 0)
            {
                // Both limits are honoured by taking the smaller positive one, e.g. a requested
                // 4096 against an SDK value of 2048 sends 2048. A non-positive SDK value is
                // replaced by the request.
                sdkOptions.MaxOutputTokenCount = sdkOptions.MaxOutputTokenCount is > 0 and var sdkMax
                    ? Math.Min(requestedMaxOutputTokens, sdkMax)
                    : requestedMaxOutputTokens;
            }

            // 3. ChatOptions.ResponseFormat (MEAI-typed) 带 schema 时,若 SDK 侧尚未设置
            //    ResponseFormat,则转换为 SDK-typed 的 JSON schema 格式。`strict` 取自
            //    AdditionalProperties["strict"](bool),未提供时不指定。
            if (configured.ResponseFormat is ChatResponseFormatJson jsonFormat &&
                jsonFormat.Schema is { } schemaElement)
            {
                // Only a real bool counts; a missing key or any other type leaves strict unset.
                bool? strict =
                    configured.AdditionalProperties?.TryGetValue("strict", out var strictRaw) == true
                    && strictRaw is bool b
                        ? b
                        : null;
                // ??= keeps a response format already set by the caller's factory.
                sdkOptions.ResponseFormat ??= ChatResponseFormat.CreateJsonSchemaFormat(
                    jsonSchemaFormatName: jsonFormat.SchemaName ?? "json_schema",
                    jsonSchema: BinaryData.FromString(schemaElement.GetRawText()),
                    jsonSchemaFormatDescription: jsonFormat.SchemaDescription,
                    jsonSchemaIsStrict: strict);
            }

            return sdkOptions;
        };

        return configured;
    }

    /// <summary>
    /// 按左→右顺序合并多份 chat_template_kwargs;
    /// 后者覆盖前者同名键。每个源可以是 JsonElement 或 transport 强类型对象,
    /// 通过 round-trip 序列化对齐到 JsonElement。
    /// </summary>
    internal static Dictionary<string, object?> MergeKwargs(params object?[] sources)
    {
        var merged = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var source in sources)
        {
            // Null sources are skipped, so a missing existing value merges to just the per-call
            // kwargs.
            if (source is null) continue;

            // Non-JsonElement sources are serialized so typed objects and raw JSON merge the same
            // way.
            var element = source switch
            {
                JsonElement jsonElement => jsonElement,
                _ => JsonSerializer.SerializeToElement(source),
            };

            // A JSON null contributes nothing, the same as a missing source.
            if (element.ValueKind == JsonValueKind.Null) continue;
            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("chat_template_kwargs must be a JSON object.");
            }

            foreach (var prop in element.EnumerateObject())
            {
                // Later sources overwrite earlier keys, e.g. {"a":1} then {"a":2} gives a = 2.
                // Clone keeps each value valid after its source document is gone.
                merged[prop.Name] = prop.Value.Clone();
            }
        }
        return merged;
    }
}
