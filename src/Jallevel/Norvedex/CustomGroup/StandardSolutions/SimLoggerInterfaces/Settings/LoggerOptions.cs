using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;

/// <summary>
/// Settings of a <c>Logger</c>.
/// </summary>
public class LoggerOptions
{
    public RecordLevels RecordLevelsToLog { get; set; } = RecordLevels.All;

    /// <summary> Sender of the records that name none. </summary>
    public string? DefaultSenderId { get; set; }

    public ConsoleLogOptions ConsoleLogOptions { get; set; } = new();

    public TextFilesOptions TextFilesOptions { get; set; } = new();

    /// <summary> Folder of the executor assemblies <c>WriteLogTo&lt;Name&gt;Executor.dll</c>. </summary>
    public string? OtherContainersDirectory { get; set; }

    public List<OtherContainerOptions>? OtherContainersOptions { get; set; }
}
