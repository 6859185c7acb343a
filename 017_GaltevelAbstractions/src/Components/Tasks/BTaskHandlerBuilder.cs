namespace Galtevel.Abstractions.Components.Tasks;

/// <summary>Builds the handler of a background task; scheduling policies configure it.</summary>
public class BTaskHandlerBuilder
{
}
