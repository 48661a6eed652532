using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Logging;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Queue;

public class TaskManagerSettings
{
    /// <summary> What the queue reports of its own faults to standard error. </summary>
    public LoggingLevels LoggingLevel { get; set; } = LoggingLevels.Errors;

    /// <summary> While this many tasks wait, <see cref="TaskManager.NewTask"/> waits for room. </summary>
    public int QueueLengthLimit { get; set; } = 100;

    /// <summary> How long an idle worker waits before it looks at the queue again. </summary>
    public int QueueTimeCooldownMilliseconds { get; set; } = 500;

    /// <summary> How many tasks of a name run at once; a name without a limit runs one at a time. </summary>
    public Dictionary<string, int> TasksLimits { get; set; } = new();

    /// <summary> Folder of the executor assemblies <c>&lt;task name&gt;Executor.dll</c>. </summary>
    public string? ExternalExecutorsDirectory { get; set; }

    /// <summary> Nothing asks for a task's response, so this is a plain setting. </summary>
    public int ResponseHoldingSeconds { get; set; }
}
