/*
 * Gathers log records from the *.log files in the per-level subfolders of a root folder and in its
 * Common subfolder, turning each JSON line into an OutputRecord. Unparseable lines are dropped.
 * Entries sharing a Guid, such as one found in both a level folder and Common, are kept once. The
 * query is lazy, so the files are read only when the result is enumerated.
 */
using RalbeRa.Standard.SimLoggerInterfaces.Records;
using System.Text.Json;

namespace RalbeRa.Standard.SimLogger.Loggers.TextFilesTarget
{
    internal class TextFilesLogReader
    {
        internal IEnumerable<OutputRecord>? ReadFromFiles(OutputRecordFilter filter, string upperLogDirectoryPath)
        {
            if (string.IsNullOrWhiteSpace(upperLogDirectoryPath) || !Directory.Exists(upperLogDirectoryPath))
            {
                return null;
            }

            if ((filter.Container & RecordContainers.TextFiles) == RecordContainers.None)
            {
                return null;
            }

            // Each selected level becomes a folder, so Levels = Info|Error gives root/Info,
            // root/Error and root/Common. None and All are skipped because neither is a single
            // level.
            var readedRecords = Enum.GetValues(typeof(RecordLevels)).Cast<RecordLevels>()
                .Where(x =>
                    x switch
                    {
                        RecordLevels.None => false,
                        RecordLevels.All => false,
                        _ => filter.Levels.HasFlag(x)
                    }).Select(x => Path.Combine(upperLogDirectoryPath, Enum.GetName(x)))
                .Union(new string[] { Path.Combine(upperLogDirectoryPath, "Common") }).Where(Directory.Exists)
                .SelectMany(x => Directory.GetFiles(x, $"*.log"))
                .SelectMany(x =>
                {
                    var readedLines = Array.Empty<string>();
                    var timeout = TimeSpan.FromSeconds(10);
                    var startDateTime = DateTime.Now;
                    // When reading throws, such as on a file still locked by a writer, it retries
                    // every 50 ms. An empty file also keeps the loop going until the 10-second
                    // limit, then gives no lines.
                    do
                    {
                        try
                        {
                            readedLines = File.ReadAllLines(x);
                        }
                        catch
                        {
                            Thread.Sleep(50);
                        }
                    }
                    while (!readedLines.Any() && (DateTime.Now - startDateTime) < timeout);

                    return readedLines;
                })
                // A blank or partly written line, such as one a writer is still appending, is skipped.
                .Select(x =>
                {
                    try
                    {
                        // A line holding only "null" deserializes to null and is removed by the
                        // next step, like a failed line.
                        return JsonSerializer.Deserialize<TextFileRecord>(x);
                    }
                    catch (JsonException)
                    {
                        return null;
                    }
                })
                .Where(x => x != null)
                .DistinctBy(x => x.Guid);

            if (filter.FromDateTime.HasValue)
            {
                // Both bounds are exclusive, so a record logged exactly at FromDateTime is left
                // out. A record whose date fails to parse is dropped.
                readedRecords = readedRecords.Where(x => DateTime.TryParse(x.RegisteredAt, out var dateTime) ?
                    dateTime > filter.FromDateTime : false);
            }
            if (filter.ToDateTime.HasValue)
            {
                readedRecords = readedRecords.Where(x => DateTime.TryParse(x.RegisteredAt, out var dateTime) ?
                    dateTime < filter.ToDateTime : false);
            }
            if (!string.IsNullOrWhiteSpace(filter.SenderIdContains))
            {
                // The match is case-sensitive and ordinal, so "api" does not match "Api".
                readedRecords = readedRecords.Where(x => x?.SenderId != null && x.SenderId.Contains(filter.SenderIdContains));
            }

            // DateTime can be null only when no date filter ran, because those filters already
            // drop unparseable dates.
            return readedRecords.Select(x => new OutputRecord()
            {
                DateTime = DateTime.TryParse(x.RegisteredAt, out var dateTime) ?
                    dateTime : null,
                Level = x.Level,
                Container = RecordContainers.TextFiles,
                SenderId = x.SenderId,
                Message = x.Message,
                AdditionalInformation = x.AdditionalInformation,
                ExceptionDescription = x.ExceptionDescription
            });
        }
    }
}
