namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;

/// <summary>
/// Containers a record is written to or read from.
/// </summary>
[Flags]
public enum RecordContainers
{
    Console = 1,
    TextFiles = 2,
    OtherContainer = 4,
    Any = Console | TextFiles | OtherContainer
}
