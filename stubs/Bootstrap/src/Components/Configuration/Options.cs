// Stand-in for the maker's framework library "Bootstrap", which no package registry serves:
// options kept as a JSON file, read with Value and written with SaveAsync.
using Newtonsoft.Json;

namespace Bootstrap.Components.Configuration.Abstractions;

public interface IBOptions<out T> where T : class, new()
{
    T Value { get; }
}

public interface IBOptionsManager<T> : IBOptions<T> where T : class, new()
{
    Task SaveAsync(T options);
}

/// <summary>Keeps one options object in a JSON file; a missing or unreadable file reads as defaults.</summary>
public sealed class JsonFileOptionsManager<T>(string filePath) : IBOptionsManager<T> where T : class, new()
{
    private readonly object _gate = new();
    private T? _value;

    public T Value
    {
        get
        {
            lock (_gate)
            {
                if (_value is not null) return _value;
                try
                {
                    _value = File.Exists(filePath)
                        ? JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath)) ?? new T()
                        : new T();
                }
                catch (JsonException)
                {
                    _value = new T();
                }

                return _value;
            }
        }
    }

    public async Task SaveAsync(T options)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        var temporary = $"{filePath}.{Guid.NewGuid():N}.tmp";
        await File.WriteAllTextAsync(temporary, JsonConvert.SerializeObject(options, Formatting.Indented));
        File.Move(temporary, filePath, overwrite: true);
        lock (_gate) _value = options;
    }
}
