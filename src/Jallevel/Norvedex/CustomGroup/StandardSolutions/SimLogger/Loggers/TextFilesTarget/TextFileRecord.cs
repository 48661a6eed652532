/*
 * One JSON line of a text log file as read back by TextFilesLogReader; RegisteredAt is kept as
 * text and parsed only when filtering.
 */
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Text.Json;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger.Loggers.TextFilesTarget;

[Serializable]
public class TextFileRecord
{
    /// <summary>
    /// Deserialization overwrites this with the stored value; a line lacking it keeps a fresh one
    /// and so is never merged as a duplicate.
    /// </summary>
    public string Guid { get; set; } = System.Guid.NewGuid().ToString();
    public string? RegisteredAt { get; set; }
    public string? LevelName { get; set; }
    public string? SenderId { get; set; }
    public string? Message { get; set; }
    public Dictionary<string, string>? AdditionalInformation { get; set; }
    public string? ExceptionDescription { get; set; }
    public RecordLevels Level { get; set; }
}
