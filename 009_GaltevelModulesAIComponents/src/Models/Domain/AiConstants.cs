/*
 * Provider kinds and AI features number from 1, leaving 0 unnamed (providers end at 8, features at
 * 6); the options hold the endpoint, key and model.
 */
namespace Galtevel.Modules.AI.Models.Domain;

public enum AiProviderKind
{
    OpenAI = 1,
    Claude,
    Ollama,
    DashScope,
    Gemini,
    StableDiffusionWebUI,
    ComfyUI,
    HttpCustom
}

public enum AiFeature
{
    Default = 1,
    Enhancer,
    Translation,
    FileProcessor,
    PostParser,
    Chat
}

/// <summary>The OpenAI-compatible endpoint the LLM features call.</summary>
public record AiOptions
{
    public string? Endpoint { get; set; }
    public string? ApiKey { get; set; }
    public string? Model { get; set; }
}
