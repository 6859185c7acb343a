namespace Galtevel.Abstractions.Components.Tasks;

/// <summary>A message a background task reports with its progress.</summary>
public class BTaskText
{
    public string? Text { get; init; }

    public static implicit operator BTaskText(string? text) => new() { Text = text };

    public override string? ToString() => Text;
}
