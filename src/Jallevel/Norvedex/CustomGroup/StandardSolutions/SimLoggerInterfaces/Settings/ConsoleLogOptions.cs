using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;

/// <summary>
/// Settings of the console output.
/// </summary>
public class ConsoleLogOptions
{
    public bool Enabled { get; set; } = true;

    public RecordLevels ShowLevels { get; set; } = RecordLevels.All;

    /// <summary> Format of the record's time; empty gives the logger's default format. </summary>
    public string? DateTimeFormat { get; set; }

    public ConsoleLogAdditionalContentDisplayTypes AdditionalContentDisplay { get; set; } = ConsoleLogAdditionalContentDisplayTypes.EnabledInOneLine;

    public ExceptionsDisplayTypes InternalExceptionsDisplay { get; set; } = ExceptionsDisplayTypes.OnlyMessage;

    public bool ColorizeConsoleOutput { get; set; }
}
