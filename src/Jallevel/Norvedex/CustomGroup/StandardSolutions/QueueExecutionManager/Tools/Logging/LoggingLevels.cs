namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Logging;

/// <summary>
/// What the queue reports of itself to standard error.
/// </summary>
public enum LoggingLevels
{
    /// <summary> Nothing. </summary>
    None,

    /// <summary> Missing executors, failed results and exceptions. </summary>
    Errors
}
