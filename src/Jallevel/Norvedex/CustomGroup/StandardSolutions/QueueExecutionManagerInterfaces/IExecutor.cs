namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManagerInterfaces;

/// <summary>
/// Runs the tasks of one name for the queue: task <c>WriteLogTo&lt;Name&gt;</c> runs type
/// <c>WriteLogTo&lt;Name&gt;Executor</c>.
/// </summary>
public interface IExecutor
{
    Task<ExecutionResult> ExecuteAsync(object input);

    /// <summary> The executor's state, reported by the queue with a failed result. </summary>
    Dictionary<string, string> GetStatus();
}
