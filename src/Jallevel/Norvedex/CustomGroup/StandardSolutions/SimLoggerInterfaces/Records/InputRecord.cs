namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;

/// <summary>
/// A record to log. Its time is the moment it was made.
/// </summary>
public class InputRecord
{
    public DateTime DateTime { get; } = DateTime.Now;

    public RecordLevels Level { get; set; } = RecordLevels.Information;

    public RecordContainers AddToContainers { get; set; } = RecordContainers.Any;

    public string? SenderId { get; set; }

    public string Message { get; set; } = string.Empty;

    public Dictionary<string, string>? AdditionalInformation { get; set; }

    public Exception? InternalException { get; set; }
}
