/*
 * The defaults pick every container and every level with no time or sender bounds, so an empty
 * filter returns all records.
 */
namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;

/// <summary>
/// Which records <c>Logger.ReadLogs</c> returns.
/// </summary>
public class OutputRecordFilter
{
    public RecordContainers Container { get; set; } = RecordContainers.Any;

    public RecordLevels Levels { get; set; } = RecordLevels.All;

    public DateTime? FromDateTime { get; set; }

    public DateTime? ToDateTime { get; set; }

    /// <summary>
    /// This is matched as a substring of the sender.
    /// </summary>
    public string? SenderIdContains { get; set; }
}
