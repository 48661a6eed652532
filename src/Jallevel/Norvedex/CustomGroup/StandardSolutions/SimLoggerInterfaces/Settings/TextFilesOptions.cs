using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;

/// <summary>
/// Settings of the text files container.
/// </summary>
public class TextFilesOptions
{
    public bool Enabled { get; set; }

    public string? LogsDirectoryAbsolutePath { get; set; }

    public RecordLevels WriteLevels { get; set; } = RecordLevels.All;

    /// <summary> Format of the record's time; empty gives "O". </summary>
    public string? DateTimeFormat { get; set; }

    public ExceptionsDisplayTypes InternalExceptionsDisplay { get; set; } = ExceptionsDisplayTypes.Detail;

    public bool WriteToCommonFile { get; set; } = true;

    public bool WriteToSeparateFilesByLevel { get; set; } = true;

    /// <summary> A file past this size is followed by the next one; 0 never rolls over. </summary>
    public double MaxLogFileMbSize { get; set; }

    /// <summary> Log files older than this are zipped into the Archive folder; 0 never archives. </summary>
    public double ArchivingTimeSpanInDays { get; set; }

    /// <summary> Archives older than this are deleted; 0 keeps them. </summary>
    public double DeleteArchiveFilesTimeSpanInDays { get; set; }
}
