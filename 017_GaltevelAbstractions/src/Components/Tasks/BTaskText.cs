namespace Galtevel.Abstractions.Components.Tasks;

/// <summary>A message a background task reports with its progress.</summary>
public class BTaskText
{
}
