/*
 * Reads log records back from the text-file store. It picks one folder per requested level plus a
 * shared Common folder, reads every .log file in them as lines of JSON, turns each line into a
 * TextFileRecord, drops duplicates by Guid, and applies the date and sender filters. The result is
 * a lazy sequence of OutputRecord, so files are read only when the caller enumerates it. Null
 * means the directory is unusable or the filter excludes this store.
 */
using Jallevel.Norvedex.Talbevia.SimLoggerInterfaces.Records;
using System.Text.Json;

namespace Jallevel.Norvedex.Talbevia.SimLogger.Loggers.TextFilesTarget
{
    class TextFilesLogReader
    {
        /// <summary>
        /// Чтение логов, сохраненных в текстовые файлы.
        /// </summary>
        /// <param name="filter">Настройки фильтра</param>
        /// <param name="upperLogDirectoryPath">Директория, в которой могут быть простые текстовые файлы и которые разложены по папкам по типам.</param>
        /// <returns>Список полученных логов или <c>null</c>.</returns>
        internal IEnumerable<OutputRecord>? ReadFromFiles(OutputRecordFilter filter, string upperLogDirectoryPath)
        {
            if (string.IsNullOrWhiteSpace(upperLogDirectoryPath) || !Directory.Exists(upperLogDirectoryPath))
            {
                return null;
            }

            if (!filter.Container.HasFlag(RecordContainers.TextFilesStorage))
            {
                return null; // Контейнер запрещен для чтения.
            }

            // Folder names come from the level names, with None and Max excluded. For Levels =
            // Warning | Error the folders are Warning, Error and Common, and Union keeps Common
            // once. DistinctBy keeps the first line seen for each Guid, so a record stored under
            // both a level folder and Common is returned once.
            IEnumerable<TextFileRecord> textFileRecords = Enum.GetValues(typeof(RecordLevels))
                .Cast<RecordLevels>()
                .Where(
                    x => x switch
                    {
                        RecordLevels.None => false,
                        RecordLevels.Max => false,
                        _ => filter.Levels.HasFlag(x)
                    }
                )
                .Select(x => Path.Combine(upperLogDirectoryPath, Enum.GetName(x) ?? ""))
                .Union(new []{ Path.Combine(upperLogDirectoryPath, "Common") })
                .Where(Directory.Exists)
                .SelectMany(x => Directory.GetFiles(x, "*.log"))
                .SelectMany (x =>
                {
                    var readResult = Array.Empty<string>();
                    var readTimeout = TimeSpan.FromSeconds(10);
                    var readStartTime = DateTime.Now;

                    // The read is retried every 50 ms while the file throws, for example while
                    // another process holds it, and gives up after 10 seconds with no lines. An
                    // empty file is read again without any pause until the same limit.
                    do
                    {
                        try
                        {
                            readResult = File.ReadAllLines(x);
                        }
                        catch
                        {
                            Thread.Sleep(50);
                        }
                    } while (!readResult.Any() && (DateTime.Now - readStartTime) < readTimeout);

                    return readResult;
                })
                // A blank or partly written line, such as one a writer is still appending, is skipped.
                .Select(x =>
                {
                    try { return JsonSerializer.Deserialize<TextFileRecord>(x); }
                    catch (JsonException) { return null; }
                })
                .Where(x => x != null)
                .DistinctBy(x => x!.Guid)!;

            if (filter.FromDateTime != null)
            {
                // Both bounds are exclusive, and once a bound is set, a record whose RegisteredAt
                // does not parse is dropped.
                textFileRecords = textFileRecords.Where(x => DateTime.TryParse(x.RegisteredAt, out var datePart) && datePart > filter.FromDateTime);
            }

            if (filter.ToDateTime != null)
            {
                textFileRecords = textFileRecords.Where(x => DateTime.TryParse(x.RegisteredAt, out var datePart) && datePart < filter.ToDateTime);
            }

            if (!string.IsNullOrWhiteSpace(filter.SenderIdContains))
            {
                // The match is an ordinal, case-sensitive substring match.
                textFileRecords = textFileRecords.Where(x => x?.SenderId?.Contains(filter.SenderIdContains) == true);
            }

            // A RegisteredAt value that does not parse gives a null DateTime here instead of
            // dropping the record.
            return textFileRecords.Select
            (
                x => new OutputRecord
                {
                    DateTime = DateTime.TryParse(x.RegisteredAt, out var datePart) ? datePart : null,
                    Level = x.Level,
                    Container = RecordContainers.TextFilesStorage,
                    SenderId = x.SenderId,
                    Message = x.Message,
                    AdditionalInformation = x.AdditionalInformation,
                    ExceptionDescription = x.ExceptionDescription
                }
            );
        }
    }
}
