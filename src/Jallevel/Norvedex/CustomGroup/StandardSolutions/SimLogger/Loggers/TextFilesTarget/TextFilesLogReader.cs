/*
 * Reads text log files back into OutputRecord objects: it picks per-level folders and a common
 * folder under a root, reads each .log file with retries while another process holds it, parses
 * each line as JSON and applies the filter. The query is lazy, so files are read and sleeps happen
 * only when the caller enumerates the result.
 */
using System.IO;
using System.Text.Json;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger.Loggers.TextFilesTarget;

internal class TextFilesLogReader
{
    internal IEnumerable<OutputRecord>? ReadFromFiles(OutputRecordFilter filter, string upperLogDirectoryPath)
    {
        // A missing root, or a filter without the TextFiles flag, gives null rather than an empty
        // sequence.
        if (string.IsNullOrWhiteSpace(upperLogDirectoryPath) || !Directory.Exists(upperLogDirectoryPath))
        {
            return null;
        }
        if((filter.Container & RecordContainers.TextFiles)==0)
        {
            return null;
        }
        // The per-level subdirectories that match the filter and the common one are searched, where
        // they exist on disk.
        var onlyOurLevelsDirectories = Enum.GetValues(typeof(RecordLevels)).Cast<RecordLevels>().Where(x=>x!=RecordLevels.None&&x!=RecordLevels.All).Where(x=>filter.Levels.HasFlag(x)).Select(x=>Path.Combine(upperLogDirectoryPath, Enum.GetName(x))).Union(new[]{Path.Combine(upperLogDirectoryPath, "Common")}).Where(Directory.Exists);   
        // For Levels Warning|Error under root R, *.log files come from R/Warning, R/Error and
        // R/Common; Common is searched for any filter and its records are filtered by level
        // further down, and the same Guid found in several files is kept once, first seen.
        var records = onlyOurLevelsDirectories.SelectMany(x => Directory.GetFiles(x, "*.log"))
            .SelectMany(x =>
            {
                var content = Array.Empty<string>();
                var isRead = false;
                TimeSpan maxOperationDuration = TimeSpan.FromSeconds(10);
                DateTime operationStarted = DateTime.Now;
                // Any exception, not only a locked file, causes a retry every 50 ms for up to 10
                // seconds, about 200 attempts; after that the empty array is returned and the file
                // adds nothing.
                do
                {
                    try
                    {
                        content = File.ReadAllLines(x);
                        isRead = true;
                    }
                    catch
                    {
                        //если файл занят другим процессом, то мы постараемся прочитать его содержимое ещё раз
                        Thread.Sleep(50);
                    }
                } while (!isRead && DateTime.Now - operationStarted < maxOperationDuration);
                return content;
            })
            // A blank or partly written line, such as one a writer is still appending, is skipped.
            .Select(x =>
            {
                try
                {
                    return JsonSerializer.Deserialize<TextFileRecord>(x);
                }
                catch (JsonException)
                {
                    return null;
                }
            }).Where(x=>x!=null&&(x.Level&filter.Levels)!=0).DistinctBy(x=>x!.Guid);
            
        if (filter.FromDateTime != null)
        {
            // Both date bounds are exclusive, and when either is set a record whose RegisteredAt
            // does not parse is dropped.
            records = records.Where(x => DateTime.TryParse(x.RegisteredAt, out var date) && date > filter.FromDateTime);
        }
        if (filter.ToDateTime != null)
        {
            records = records.Where(x => DateTime.TryParse(x.RegisteredAt, out var date) && date < filter.ToDateTime);
        }
        if (!string.IsNullOrWhiteSpace(filter.SenderIdContains))
        {
            // The substring match is case-sensitive.
            records = records.Where(x => x?.SenderId!=null && x.SenderId.Contains(filter.SenderIdContains));
        }
            
        // Records with an unparsable date pass through only when no date bound is set, and then
        // carry a null DateTime.
        return records!.Select(x => new OutputRecord
        {
            DateTime = DateTime.TryParse(x.RegisteredAt, out var date) ? date : null,
            Level = x.Level,
            Container = RecordContainers.TextFiles,
            SenderId = x.SenderId,
            Message = x.Message,
            AdditionalInformation = x.AdditionalInformation,
            ExceptionDescription = x.ExceptionDescription
        });
    }
}
