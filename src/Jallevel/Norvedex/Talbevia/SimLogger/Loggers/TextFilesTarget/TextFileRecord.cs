/*
 * One log line of the text-file store, deserialized from JSON; the reader converts it into an
 * OutputRecord.
 */
using Jallevel.Norvedex.Talbevia.SimLoggerInterfaces.Records;

namespace Jallevel.Norvedex.Talbevia.SimLogger.Loggers.TextFilesTarget
{
    [Serializable]
    public class TextFileRecord
    {
        /// <summary>
        /// Each new instance gets a fresh value, so a line without a Guid never merges with another
        /// during the reader's de-duplication.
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
}
