// Stand-in for the Windows SDK contracts' StartupTask (no registry here serves them): its state in memory.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.ApplicationModel;

public enum StartupTaskState { Disabled, DisabledByUser, Enabled, DisabledByPolicy, EnabledByPolicy }

public sealed class StartupTask
{
    static readonly Dictionary<string, StartupTask> Tasks = new();

    public StartupTaskState State { get; set; }

    public static Operation<StartupTask> GetAsync(string taskId)
    {
        lock (Tasks)
        {
            if (!Tasks.TryGetValue(taskId, out var task)) Tasks[taskId] = task = new StartupTask();
            return new Operation<StartupTask>(task);
        }
    }

    // Only a task the user or policy has not disabled can be enabled.
    public Operation<StartupTaskState> RequestEnableAsync()
    {
        if (State == StartupTaskState.Disabled) State = StartupTaskState.Enabled;
        return new Operation<StartupTaskState>(State);
    }

    public void Disable()
    {
        if (State == StartupTaskState.Enabled) State = StartupTaskState.Disabled;
    }
}

// Stands in for IAsyncOperation<T>: the result is already there.
public sealed class Operation<T>
{
    readonly T result;
    public Operation(T result) { this.result = result; }
    public Task<T> AsTask() => Task.FromResult(result);
}
