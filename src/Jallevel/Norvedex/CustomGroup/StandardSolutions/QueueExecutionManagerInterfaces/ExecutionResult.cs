/*
 * Executor outcome; when Success is false, TaskManager reports Message and status.
 */
namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManagerInterfaces;

public class ExecutionResult
{
    public bool Success { get; set; }

    public string? Message { get; set; }

    public object? OutputData { get; set; }
}
