namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;

/// <summary>
/// Levels of a record; a record may carry several of them.
/// </summary>
[Flags]
public enum RecordLevels
{
    None = 0,
    Debug = 1,
    Information = 2,
    Warning = 4,
    Error = 8,
    All = Debug | Information | Warning | Error
}
