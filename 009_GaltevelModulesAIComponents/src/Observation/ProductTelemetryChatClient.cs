/*
 * Wraps an IChatClient so that each buffered or streaming call reports one ai_request_completed
 * event through AiRequestTelemetry when it ends. Before delegating, each call captures the actor,
 * a fresh attempt id and a start timestamp. It tracks the outcome in a local variable that the try
 * paths update. The event is sent from a finally block, so it fires on success, failure,
 * cancellation or early disposal. The streaming path also sums token usage across the updates.
 */
using System.Diagnostics;
using Galtevel.Abstractions.Components.Telemetry;
using Galtevel.Modules.AI.Models.Domain;
using Microsoft.Extensions.AI;

namespace Galtevel.Modules.AI.Components.Observation;

internal sealed class ProductTelemetryChatClient(
    IChatClient innerClient,
    IProductTelemetry? telemetry,
    ITelemetryActorAccessor actorAccessor,
    AiProviderKind providerKind,
    AiFeature? feature
) : DelegatingChatClient(innerClient)
{
    public override async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default
    )
    {
        var actor = AiRequestTelemetry.Actor(actorAccessor);
        var attemptId = Guid.NewGuid().ToString("D");
        var started = Stopwatch.GetTimestamp();
        // The outcome starts as failed, so any exception not caught below is reported as a
        // failure. That includes a cancellation exception raised while the token is not cancelled.
        var outcome = "failed";
        ChatResponse? response = null;
        try
        {
            response = await base.GetResponseAsync(messages, options, cancellationToken);
            // A response cut off by the length limit counts as partial rather than success.
            outcome = response.FinishReason == ChatFinishReason.Length ? "partial" : "success";
            return response;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            outcome = "cancelled";
            throw;
        }
        finally
        {
            AiRequestTelemetry.Track(
                telemetry,
                actor,
                providerKind,
                feature,
                "llm",
                outcome,
                started,
                attemptId,
                false,
                response?.Usage);
        }
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
            CancellationToken cancellationToken = default
    )
    {
        var actor = AiRequestTelemetry.Actor(actorAccessor);
        var attemptId = Guid.NewGuid().ToString("D");
        var started = Stopwatch.GetTimestamp();
        // interrupted remains only when the consumer stops enumerating before the end. Stopping
        // early disposes this iterator and runs the finally block without any outcome being set.
        var outcome = "interrupted";
        var partial = false;
        UsageDetails? usage = null;
        try
        {
            IAsyncEnumerator<ChatResponseUpdate> enumerator;
            // C# forbids yield return inside a try block that has a catch clause. Enumerator
            // creation and each MoveNextAsync are therefore wrapped separately, which lets errors
            // be classified while the yield stays outside.
            try
            {
                enumerator = base.GetStreamingResponseAsync(
                        messages,
                        options,
                        cancellationToken)
                    .GetAsyncEnumerator(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                outcome = "cancelled";
                throw;
            }
            catch
            {
                outcome = "failed";
                throw;
            }

            await using (enumerator)
            {
                while (true)
                {
                    bool hasNext;
                    try
                    {
                        hasNext = await enumerator.MoveNextAsync();
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        outcome = "cancelled";
                        throw;
                    }
                    catch
                    {
                        outcome = "failed";
                        throw;
                    }
                    if (!hasNext)
                    {
                        outcome = partial ? "partial" : "success";
                        yield break;
                    }

                    var update = enumerator.Current;
                    // Partial is sticky: a single update with a length finish reason marks the
                    // whole stream partial.
                    partial = partial || update.FinishReason == ChatFinishReason.Length;
                    // Usage may arrive in several UsageContent items, and their counts are summed
                    // through Add. usage stays null if no such item arrives.
                    foreach (var content in update.Contents.OfType<UsageContent>())
                    {
                        usage ??= new UsageDetails();
                        usage.InputTokenCount = Add(usage.InputTokenCount, content.Details.InputTokenCount);
                        usage.OutputTokenCount = Add(usage.OutputTokenCount, content.Details.OutputTokenCount);
                        usage.TotalTokenCount = Add(usage.TotalTokenCount, content.Details.TotalTokenCount);
                    }

                    yield return update;
                }
            }
        }
        finally
        {
            // An early stop while the token is cancelled is reported as cancelled rather than
            // interrupted.
            if (outcome == "interrupted" && cancellationToken.IsCancellationRequested)
            {
                outcome = "cancelled";
            }

            AiRequestTelemetry.Track(
                telemetry,
                actor,
                providerKind,
                feature,
                "llm",
                outcome,
                started,
                attemptId,
                true,
                usage);
        }
    }

    /// <summary>
    /// Skips null or negative values and clamps both each value and the running total at one
    /// trillion. The sum therefore never exceeds two trillion before clamping and cannot overflow.
    /// For example, a total of 999,999,999,999 plus 10 returns 1,000,000,000,000, and a null total
    /// plus 5 returns 5. If every value is null, the result stays null.
    /// </summary>
    private static long? Add(long? total, long? value)
    {
        if (value is null || value < 0)
        {
            return total;
        }

        const long maxPlausibleTokenCount = 1_000_000_000_000L;
        return Math.Min(maxPlausibleTokenCount, (total ?? 0) + Math.Min(value.Value, maxPlausibleTokenCount));
    }
}
