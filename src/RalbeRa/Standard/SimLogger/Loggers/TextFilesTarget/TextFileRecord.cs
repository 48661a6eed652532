/*
 * One log entry as stored in a text file, one JSON object per line. The text file reader
 * deserializes it, removes duplicates by Guid and parses RegisteredAt as a date.
 */
using RalbeRa.Standard.SimLoggerInterfaces.Records;

namespace RalbeRa.Standard.SimLogger.Loggers.TextFilesTarget
{
    /// <summary>
    /// Formatted record to save in text file.
    /// </summary>
    [Serializable]
    public class TextFileRecord
    {
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();

        /// <summary>
        /// Stored as text. Date filters drop entries whose value does not parse.
        /// </summary>
        public string RegisteredAt { get; set; }

        public string LevelName { get; set; }

        public string SenderId { get; set; }

        public string Message { get; set; }

        public Dictionary<string, string>? AdditionalInformation { get; set; }

        public string? ExceptionDescription { get; set; }

        public RecordLevels Level { get; set; }
    }
}
