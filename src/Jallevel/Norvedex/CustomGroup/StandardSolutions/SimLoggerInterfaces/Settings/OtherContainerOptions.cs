namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;

/// <summary>
/// Settings of a container written by the executor <c>WriteLogTo&lt;Name&gt;Executor</c>.
/// </summary>
public class OtherContainerOptions
{
    public string Name { get; set; } = string.Empty;

    /// <summary> How many of the container's tasks the queue runs at once. </summary>
    public int MaxThreadsCountLimit { get; set; } = 1;

    /// <summary> The executor's own settings, such as JSON texts. </summary>
    public Dictionary<string, string>? Parameters { get; set; }
}
