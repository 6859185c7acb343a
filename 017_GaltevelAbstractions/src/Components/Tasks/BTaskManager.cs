using Galtevel.Abstractions.Models.Domain.Constants;

namespace Galtevel.Abstractions.Components.Tasks;

/// <summary>The background tasks the program tracks, each under its id.</summary>
public class BTaskManager
{
    private readonly List<BTaskHandler> _tasks = [];

    public IReadOnlyList<BTaskHandler> Tasks
    {
        get
        {
            lock (_tasks) return _tasks.ToList();
        }
    }

    public void Add(BTaskHandler handler)
    {
        lock (_tasks)
        {
            _tasks.RemoveAll(t => t.Id == handler.Id);
            _tasks.Add(handler);
        }
    }
}

/// <summary>A tracked task: its id, whether an execution is attached, and its state.</summary>
public class BTaskHandler(string id)
{
    public string Id { get; } = id;
    public bool HasAttachedExecution { get; set; }
    public BTask Task { get; } = new();
}

public class BTask
{
    public BTaskStatus Status { get; set; } = BTaskStatus.NotStarted;
    public object? Data { get; set; }
    public BTaskText? Process { get; private set; }
    public string? Error { get; set; }

    public void SetProcess(BTaskText process) => Process = process;
}
