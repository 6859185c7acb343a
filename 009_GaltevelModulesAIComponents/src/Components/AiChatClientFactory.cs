using System.ClientModel;
using Galtevel.Abstractions.Components.Telemetry;
using Galtevel.Modules.AI.Components.Observation;
using Galtevel.Modules.AI.Components.Providers.OpenAI;
using Galtevel.Modules.AI.Models.Domain;
using Microsoft.Extensions.AI;
using OpenAI;

namespace Galtevel.Modules.AI.Components;

/// <summary>
/// Builds the chat client of a feature against the OpenAI-compatible endpoint of the options,
/// with template options and telemetry around it.
/// </summary>
public class AiChatClientFactory(IProductTelemetry? telemetry = null, ITelemetryActorAccessor? actors = null)
{
    public IChatClient Create(AiOptions options, AiFeature feature)
    {
        if (string.IsNullOrWhiteSpace(options.Endpoint) || string.IsNullOrWhiteSpace(options.Model))
        {
            throw new InvalidOperationException("The AI endpoint and model are not configured.");
        }

        var client = new OpenAIClient(new ApiKeyCredential(options.ApiKey ?? "none"),
                new OpenAIClientOptions { Endpoint = new Uri(options.Endpoint) })
            .GetChatClient(options.Model).AsIChatClient();
        return new ProductTelemetryChatClient(new OpenAIChatTemplateClient(client), telemetry, actors!,
            AiProviderKind.OpenAI, feature);
    }
}
