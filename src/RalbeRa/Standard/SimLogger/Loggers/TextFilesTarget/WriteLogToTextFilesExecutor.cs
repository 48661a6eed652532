/*
 * Queue executor that turns a log record into one compact JSON line and appends it to a daily
 * common file, a daily per-level file, or both, under the configured logs directory. After
 * writing, one call at a time moves stale .log files into timestamped zips in an Archive folder
 * and deletes old zips; a static flag shared by all instances makes other calls skip that step.
 * Problems are reported through the returned result, and a status dictionary exposed by GetStatus
 * records the current stage and the last unexpected error.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using RalbeRa.Standard.QueueExecutionManagerInterfaces;
using RalbeRa.Standard.SimLoggerInterfaces.Records;
using static RalbeRa.Standard.SimLoggerInterfaces.ConstantsAndExtensions;

namespace RalbeRa.Standard.SimLogger.Loggers.TextFilesTarget;

internal class WriteLogToTextFilesExecutor : IExecutor
{

    /// <summary>
    /// GetStatus returns this same dictionary, so callers see live updates. The start entry is
    /// fixed when the executor is constructed.
    /// </summary>
    private readonly Dictionary<string, string> _state = new()
    {
        { "Старт в", DateTime.Now.ToLoggerDefaultFormat() },
        { "Статус", "Подготовка" }
    };

    /// <summary>
    /// All work runs synchronously and every outcome is wrapped in a completed Task. Failures are
    /// reported as Success = false rather than thrown, because the outer catch also catches errors
    /// from path lookup and archiving.
    /// </summary>
    public Task<ExecutionResult> ExecuteAsync(object input)
    {
        if (input is not ExecutionInputData executionInputData
            || executionInputData.LoggerOptions == null
            || executionInputData.Record == null)
        {
            return Task.FromResult(new ExecutionResult()
            {
                Success = false,
                Message = "Входной параметр не является объектом типа ExecutionInputData",
                OutputData = null
            });
        }

        var options = executionInputData.LoggerOptions.TextFilesOptions;
        var record = executionInputData.Record;

        if ((options.WriteLevels & record.Level) == RecordLevels.None)
            return Task.FromResult(new ExecutionResult()
            {
                Success = false,
                Message = $"Лог указанного уровня {record.Level} не подлежит записи в файлы в" +
                          $" соответствии с текущими настройками ConsoleLogOptions"
            });

        // Without a format, the timestamp uses the round-trip "O" format. LevelName is padded to
        // seven characters so names line up. Enum.GetName returns null for a combined-flag value
        // that is not a defined member, so LevelName is then left null.
        TextFileRecord? resultRecord = new TextFileRecord
        {
            RegisteredAt = record.DateTime.ToString(
                string.IsNullOrWhiteSpace(options.DateTimeFormat) ? "O" : options.DateTimeFormat),
            Level = record.Level,
            LevelName = Enum.GetName(typeof(RecordLevels), record.Level)?.PadRight(7, ' '),
            SenderId = record.SenderId,
            Message = record.Message,
            AdditionalInformation = record.AdditionalInformation,
            ExceptionDescription = record.InternalException?.GetExceptionString(options.InternalExceptionsDisplay)
        };

        // WriteIndented is off, so each record is a single line followed by a newline, making each
        // file one JSON object per line.
        string jsonString = JsonSerializer.Serialize(resultRecord, SerializerOptions) + Environment.NewLine;

        // Returns before any directory is created or file touched.
        if (string.IsNullOrWhiteSpace(options.LogsDirectoryAbsolutePath))
            return Task.FromResult(new ExecutionResult()
            {
                Success = false,
                Message = $"Сообщение лога не может быть записано: в текущих настройках TextFilesOptions не указан" +
                          $" общий путь для хранения файлов лога."
            });

        // Marks whether this call took the archiving flag, so the catch clears it only in that
        // case.
        bool archivingStarted = false;
        try
        {
            bool commonFileIsWritten = false;
            StringBuilder exceptionResult = new();
            // Each target has its own try, so a failed common write still lets the per-level write
            // run; both error texts accumulate in exceptionResult.
            if (options.WriteToCommonFile)
            {
                _state["Статус"] = "Запись в общий файл";
                const string logLevelName = "Common";
                string commonPath = ProvideLogFilePath(
                    options.LogsDirectoryAbsolutePath, logLevelName, options.MaxLogFileMbSize);
                try
                {
                    WriteToFile(commonPath, jsonString);
                    commonFileIsWritten = true;
                }
                catch (Exception e)
                {
                    exceptionResult.AppendLine($"Ошибка записи лога в общий файл: {e.Message}. ");
                }
            }

            if (options.WriteToSeparateFilesByLevel)
            {
                _state["Статус"] = "Запись в частный файл лога";
                // A combined-flag level has no enum name and goes to an "Other" folder.
                string logLevelName = Enum.GetName(typeof(RecordLevels), record.Level) ?? "Other";
                string path = ProvideLogFilePath(options.LogsDirectoryAbsolutePath, logLevelName,
                    options.MaxLogFileMbSize);
                try
                {
                    WriteToFile(path, jsonString);
                }
                catch (Exception e)
                {
                    exceptionResult.Append($"Ошибка записи лога в частный файл {logLevelName}: {e.Message}");
                }
            }

            // Another call is archiving, so this one returns right after writing. The flag is
            // static and shared by every executor instance.
            if (IsArchivingProcessRunning)
                return Task.FromResult(new ExecutionResult()
                {
                    Success = commonFileIsWritten,
                    Message = exceptionResult.ToString()
                });

            IsArchivingProcessRunning = true;
            archivingStarted = true;
            // The ! only silences the nullable warning; the path was checked for blank above.
            string pathToArchiveFolder = Path.Combine(options.LogsDirectoryAbsolutePath!, "Archive");
            if (!Directory.Exists(pathToArchiveFolder))
                Directory.CreateDirectory(pathToArchiveFolder);

            // A zero or negative span turns archiving off. With 7 days, a file last written 8 days
            // ago is archived. The recursive search also covers each level folder and leftover
            // temp folders inside Archive.
            if (options.ArchivingTimeSpanInDays > 0)
            {
                var timeToArchive = TimeSpan.FromDays(options.ArchivingTimeSpanInDays);
                var logFilesToArchive = Directory
                    .GetFiles(options.LogsDirectoryAbsolutePath, "*.log", SearchOption.AllDirectories)
                    .Select(x => new FileInfo(x))
                    .Where(x => DateTime.Now - x.LastWriteTime > timeToArchive)
                    .ToArray();
                foreach (var fileInfo in logFilesToArchive) SendFileToArchive(fileInfo, pathToArchiveFolder);
            }

            if (options.DeleteArchiveFilesTimeSpanInDays > 0)
            {
                var deletionTimeSpan = TimeSpan.FromDays(options.DeleteArchiveFilesTimeSpanInDays);
                // The pattern matches the zip names SendFileToArchive produces. Age is measured
                // from creation time.
                var archiveFilesToDelete = Directory
                    .GetFiles(pathToArchiveFolder, "*(в архиве с *).zip")
                    .Select(x => new FileInfo(x))
                    .Where(x => DateTime.Now - x.CreationTime > deletionTimeSpan)
                    .ToArray();
                foreach (var fileInfo in archiveFilesToDelete) fileInfo.Delete();
            }

            // Cleared here on the normal path; the catch handles the failure path.
            IsArchivingProcessRunning = false;
            return Task.FromResult(new ExecutionResult()
            {
                Success = commonFileIsWritten,
                Message = exceptionResult.ToString()
            });
        }
        catch (Exception e)
        {
            // Only the call that set the flag clears it, so later calls archive again.
            if (archivingStarted)
                IsArchivingProcessRunning = false;
            // Details go to the status dictionary, not the result message, which only points
            // there.
            _state["Ошибка"] = e.Message;
            _state["Трассировка ошибки"] = e.StackTrace ?? string.Empty;
            _state["Исходный лог"] = JsonSerializer.Serialize(record);
            return Task.FromResult(new ExecutionResult()
            {
                Success = false,
                Message = "Глобальная ошибка исполнителя логгирования. Подробности - в логе ошибок очереди."
            });
        }
    }

    public Dictionary<string, string> GetStatus() => _state;


    #region Вспомогательные методы

    /// <summary>
    /// Picks today's file with the highest number in &lt;base&gt;/&lt;level&gt;. If that file
    /// exceeds maxFileSize in MB, the next number is used. With files .0 and .1 where .1 is 12 MB
    /// and the limit is 10, the result is number 2. A zero limit disables rolling. With no match,
    /// number 0 is used and AppendAllText creates the file.
    /// </summary>
    private static string ProvideLogFilePath(
        string baseLogsDirectory, string logLevelName, double maxFileSize = 0)
    {
        if (string.IsNullOrWhiteSpace(baseLogsDirectory) || string.IsNullOrWhiteSpace(logLevelName))
            throw new ArgumentNullException("baseLogsDirectory или logLevelName - не заполнены.");

        string directoryPath = Path.Combine(baseLogsDirectory, logLevelName);
        if (!Directory.Exists(directoryPath))
            Directory.CreateDirectory(directoryPath);

        // Only files prefixed with today's local date are considered, so each new day starts again
        // at number 0.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        LogFileInfo? fileInfo =
            Directory.GetFiles(directoryPath, today + "*.log")
            .Select(x =>
            {
                LogFileInfo? result = new LogFileInfo();
                try
                {
                    result.InitFromPath(x);
                }
                catch 
                {
                    // Names that do not parse become null and are filtered out instead of failing
                    // the lookup.
                    return null!;
                }
                return result;
            })
            .Where(x => x != null)
            .MaxBy(x => x.Number);

        fileInfo ??= new LogFileInfo() { Level = logLevelName, DateString = today };

        if (maxFileSize > 0 &&  fileInfo.FileMbSize > maxFileSize) fileInfo.Number++;

        return Path.Combine(directoryPath, fileInfo.GetName());
    }

    /// <summary>
    /// Retries the append up to 100 times, 100 ms apart, about 10 s in total, to wait out a file
    /// held by another writer. Once retries are used up the last error is thrown to the caller.
    /// </summary>
    private static void WriteToFile(string path, string content)
    {
        int iterator = 0;
        TimeSpan sleepingTime = TimeSpan.FromMilliseconds(100);
        do
        {
            try
            {
                File.AppendAllText(path, content);
            }
            catch
            {
                iterator++;
                // The hundredth failure rethrows the original exception, so the loop always ends
                // by success or by throw.
                if (iterator == 100)
                    throw;
                Thread.Sleep(sleepingTime);
                continue;
            }
            break;
        } while (iterator < 100);
    }

    /// <summary>
    /// Moves the file into a temp folder named after it, zips that folder into the archive folder
    /// under a timestamped name, then removes the folder. Every error is swallowed so one bad file
    /// does not stop the rest. A file left in the temp folder after a failure is found again by the
    /// next recursive *.log scan.
    /// </summary>
    private static void SendFileToArchive(FileInfo file, string archiveDirectoryPath)
    {
        if (!Directory.Exists(archiveDirectoryPath))
            Directory.CreateDirectory(archiveDirectoryPath);

        if (!file.Exists)
            return;

        try
        {
            // Dots are removed so the temp folder name has no extension-like part; a leftover
            // folder from an earlier run is cleared first, unless the file itself was left there.
            string tempDir = Path.Combine(archiveDirectoryPath, "~temp-" + file.Name.Replace(".", null));
            if (Directory.Exists(tempDir) && file.DirectoryName != Path.GetFullPath(tempDir))
                Directory.Delete(tempDir, true);
            Directory.CreateDirectory(tempDir);
            // Moving rather than copying removes the file from its log folder, so it is archived
            // only once.
            file.MoveTo(Path.Combine(tempDir, file.Name));
            System.IO.Compression.ZipFile.CreateFromDirectory(
                tempDir,
                Path.Combine(archiveDirectoryPath,
                    $"{file.Name}(в архиве с {DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff")}).zip"));
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);
        }
        catch { }
    }

    #endregion

    #region Внутренние типы

    /// <summary>
    /// Static, so one flag is shared by every executor in the process.
    /// </summary>
    private static bool IsArchivingProcessRunning { get; set; } = false;

    /// <summary>
    /// Holds the parts of a file name "date.level.number.log" and the file's size.
    /// </summary>
    class LogFileInfo
    {
        internal string? DateString { get; set; }
        internal string? Level { get; set; }
        internal int Number { get; set; }
        internal double FileMbSize { get; private set; }

        internal string GetName() => $"{DateString}.{Level}.{Number}.log";

        public void InitFromPath(string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
                throw new ArgumentException("filePath - не существует.");

            // Expects exactly four parts: "yyyy-MM-dd.Common.3.log" gives date, Common, 3 and log.
            // A level name containing a dot yields more parts and the file is rejected.
            string[] pieces = fileInfo.Name.Split('.');
            if (pieces.Length != 4)
                throw new ArgumentException("fileInfo - выбран неверный файл.");

            DateString = pieces[0];
            Level = pieces[1];
            // A non-numeric number part counts as 0.
            Number = int.TryParse(pieces[2], out int result) ? result : 0;
            // Converts bytes to MB: 5,242,880 bytes gives 5.0.
            FileMbSize = fileInfo.Length / 1024d / 1024d;
        }
    }

    #endregion

    #region Константы и структуры
    /// <summary>
    /// The encoder leaves Basic Latin and Cyrillic text unescaped so messages stay readable in the
    /// files; other characters are escaped. Comment handling only affects reading, not serialising.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions =
        new()
        {
            IgnoreReadOnlyFields = true,
            IgnoreReadOnlyProperties = true,
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.Cyrillic),
            ReadCommentHandling = JsonCommentHandling.Skip,
            WriteIndented = false,
        };
    #endregion
}
