using Galtevel.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.StandardValue;

/// <summary>The handler of each standard value type: the CLR type its values have and how one is shown.</summary>
public static class StandardValueSystem
{
    private static readonly Dictionary<StandardValueType, IStandardValueHandler> Handlers = new()
    {
        [StandardValueType.String] = new StringValueHandler()
    };

    public static IStandardValueHandler GetHandler(StandardValueType type) =>
        Handlers.GetValueOrDefault(type) ?? throw new NotSupportedException($"No handler for standard value type {type}.");

    private sealed class StringValueHandler : IStandardValueHandler
    {
        public Type ExpectedType => typeof(string);

        public string? BuildDisplayValue(object? value) => value as string;
    }
}

public interface IStandardValueHandler
{
    Type ExpectedType { get; }

    string? BuildDisplayValue(object? value);
}
