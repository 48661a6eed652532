namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;

/// <summary>
/// A record read back from a container; records are ordered by time, those without one first.
/// </summary>
public class OutputRecord : IComparable<OutputRecord>
{
    public string Guid { get; set; } = string.Empty;

    public DateTime? DateTime { get; set; }

    public RecordLevels Level { get; set; }

    public RecordContainers Container { get; set; }

    public string? OtherContainerName { get; set; }

    public string? SenderId { get; set; }

    public string? Message { get; set; }

    public Dictionary<string, string>? AdditionalInformation { get; set; }

    public string? ExceptionDescription { get; set; }

    public int CompareTo(OutputRecord? other)
    {
        return Nullable.Compare(DateTime, other?.DateTime);
    }
}
