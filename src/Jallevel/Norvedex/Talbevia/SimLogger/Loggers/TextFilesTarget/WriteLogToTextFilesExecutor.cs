using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jallevel.Norvedex.Talbevia.QueueExecutionManagerInterfaces;
using Jallevel.Norvedex.Talbevia.SimLoggerInterfaces;
using Jallevel.Norvedex.Talbevia.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.Talbevia.SimLoggerInterfaces.Settings;

namespace Jallevel.Norvedex.Talbevia.SimLogger.Loggers.TextFilesTarget;

/// <summary>
/// Writes one record per call as a single JSON line to a shared file and/or a per-level file, then
/// archives old .log files and deletes old .zip archives.
/// </summary>
internal class WriteLogToTextFilesExecutor : IExecutor
{
    /// <summary>
    /// Characters outside Basic Latin and Cyrillic are escaped, so Cyrillic messages stay readable
    /// in the file while each record stays on one line.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        IgnoreReadOnlyFields = true,
        IgnoreReadOnlyProperties = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.Cyrillic),
        ReadCommentHandling = JsonCommentHandling.Skip, 
        WriteIndented = false
    };

    /// <summary>
    /// Static, so it is shared by every executor instance; while it is set, a call only writes and
    /// skips archiving and deletion.
    /// </summary>
    private static bool IsArchivingProcessRunning { get; set; }
    
    public Task<ExecutionResult> ExecuteAsync(object input)
    {
        if (input is not ExecutionInputData inputData || inputData.LoggerOptions is null || inputData.Record is null)
        {
            return Task.FromResult(new ExecutionResult
            {
                Success = false, Message = "Входной параметр не является объектом типа ExecutionInputData", OutputData = null
            });
        }

        var options = inputData.LoggerOptions.TextFilesOptions;
        var record = inputData.Record;
        
        // WriteLevels is a flag mask, so a record is written if any of its level bits is enabled.
        if ((options.WriteLevels & record.Level) == 0)
        {
            return Task.FromResult(new ExecutionResult
                {
                    Success = false, Message = 
                        $"Лог указанного уровня {record.Level} не подлежит записи в файлы в соответствии с текущими настройками ConsoleLogOptions"
                }
            );
        }

        TextFileRecord txtRecord = new TextFileRecord
        {
            RegisteredAt = record.DateTime.ToString(string.IsNullOrWhiteSpace(options.DateTimeFormat) ? "O" : options.DateTimeFormat),
            Level = record.Level,
            LevelName = Enum.GetName(typeof(RecordLevels), record.Level)?.PadRight(7, ' '),
            SenderId = record.SenderId, 
            Message = record.Message,
            AdditionalInformation = record.AdditionalInformation,
            ExceptionDescription = record.InternalException?.GetExceptionString(options.InternalExceptionsDisplay)
        };
        
        // One serialized record plus a newline gives one JSON object per line.
        var logContent = JsonSerializer.Serialize(txtRecord, SerializerOptions) + Environment.NewLine;

        if (string.IsNullOrWhiteSpace(options.LogsDirectoryAbsolutePath))
        {
            return Task.FromResult(new ExecutionResult
            {
                Success = false, Message =
                    "Сообщение лога не может быть записано: в текущих настройках TextFilesOptions не указан общий путь для хранения файлов лога."
            });
        }
        
        var archivingStarted = false;
        try
        {
            // Запись в общий файл
            var commonWriteSuccess = false;
            var sb = new StringBuilder();
            if (options.WriteToCommonFile)
            {
                _state["Статус"] = "Запись в общий файл";
                var levelName = "Common";
                // The path is chosen again on every write, so rollover to a new numbered file
                // happens on the first write after the size limit is passed.
                var path = ProvideLogFilePath(options.LogsDirectoryAbsolutePath, levelName, options.MaxLogFileMbSize);
                try
                {
                    WriteToFile(path, logContent);
                    // Only the shared file's result decides Success; a failed per-level write only
                    // adds text to Message.
                    commonWriteSuccess = true;
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"Ошибка записи лога в общий файл: {ex.Message}. ");
                }
            }
            // Запись в файл
            if (options.WriteToSeparateFilesByLevel)
            {
                _state["Статус"] = "Запись в частный файл лога";
                // Falls back to "Other" when the level is a flag combination with no single enum
                // name.
                var levelName = Enum.GetName(record.Level) ?? "Other";
                var path = ProvideLogFilePath(options.LogsDirectoryAbsolutePath, levelName, options.MaxLogFileMbSize);
                try { WriteToFile(path, logContent); }
                catch (Exception ex) { sb.Append($"Ошибка записи лога в частный файл {levelName}: {ex.Message}"); }
            }
            // Проверка занятости архивирующего процесса
            if (IsArchivingProcessRunning)
            {
                // Another call is archiving, so this call returns right after writing.
                return Task.FromResult(new ExecutionResult { Success = commonWriteSuccess, Message = sb.ToString() });
            }
            // Set only after both writes; if an exception escapes below, the catch block clears
            // it, so later calls archive again.
            IsArchivingProcessRunning = true;
            archivingStarted = true;
            // Архивирование логов
            var archiveDirSubPath = Path.Combine(options.LogsDirectoryAbsolutePath, "Archive") ;
            if (options.ArchivingTimeSpanInDays > 0)
            {
                var timeToArchive = TimeSpan.FromDays(options.ArchivingTimeSpanInDays);
                // AllDirectories also reaches the Archive folder, but only *.log files match, so
                // .zip archives are not picked up.
                var filesToArchive = Directory.GetFiles(
                        options.LogsDirectoryAbsolutePath, "*.log", SearchOption.AllDirectories)
                    .Select(x => new FileInfo(x))
                    .Where(x => DateTime.Now - x.LastWriteTime > timeToArchive)
                    .ToArray();
                foreach (var logFile in filesToArchive)
                {
                    SendFileToArchive(logFile, archiveDirSubPath);
                }
            }
            // Удаление старых файлов
            if (options.DeleteArchiveFilesTimeSpanInDays > 0 && Directory.Exists(archiveDirSubPath))
            {
                var deletionTimeSpan = TimeSpan.FromDays(options.DeleteArchiveFilesTimeSpanInDays);
                var zipFilesForDeletion = Directory.GetFiles(archiveDirSubPath, "*.zip").Select(x => new FileInfo(x))
                    .Where(x => DateTime.Now - x.CreationTime > deletionTimeSpan)
                    .ToArray();
                foreach (var zipFile in zipFilesForDeletion)
                {
                    zipFile.Delete();
                }
                
            }
            IsArchivingProcessRunning = false;
            return Task.FromResult(new ExecutionResult { Success = commonWriteSuccess, Message = sb.ToString() });
        }
        catch (Exception ex)
        {
            // Only the call that set the flag clears it.
            if (archivingStarted) IsArchivingProcessRunning = false;
            _state["Ошибка"] = ex.Message;
            _state["Трассировка ошибки"] = ex.StackTrace ?? string.Empty;
            _state["Исходный лог"] = JsonSerializer.Serialize(record);
            return Task.FromResult(new ExecutionResult
            {
                Success = false, Message = "Глобальная ошибка исполнителя логгирования. Подробности - в логе ошибок очереди."
            });
        }
    }

    public Dictionary<string, string> GetStatus() => _state;
    
    private readonly Dictionary<string, string> _state = new()
    {
        { "Старт в", DateTime.Now.ToLoggerDefaultFormat() }, { "Статус", "Подготовка" }
    };

    /// <summary>
    /// Выдает путь к файлу для записи в него лога указанного типа. Создает путь при необходимости.
    /// При переполнении файла ограничением maxFileSize создает новый лог-файл.
    /// </summary>
    /// <param name="baseLogsDirectory">Полный путь к основной папке для логгирования</param>
    /// <param name="logLevelName">Название, которое будет добавлено в путь. Используется для задания разных файлов для
    /// разных типов логов</param>
    /// <param name="maxFileSize">Максимальный размер файла в мегабайтах. При превышении файл будет разложен по секциям</param>
    /// <exception cref="ArgumentNullException">В baseLogsDirectory или logLevelName что-то не заполнено</exception>
    private static string ProvideLogFilePath(string baseLogsDirectory, string logLevelName, double maxFileSize = 0d)
    {
        // Throws ArgumentNullException, which the caller's outer catch turns into a failed result.
        if (string.IsNullOrWhiteSpace(baseLogsDirectory) || string.IsNullOrWhiteSpace(logLevelName))
        {
            throw new ArgumentNullException($"{nameof(baseLogsDirectory)} или {nameof(logLevelName)} - не заполнены.");
        }

        var levelDirectoryPath = Path.Combine(baseLogsDirectory, logLevelName); 
        
        if (!Directory.Exists(levelDirectoryPath))
            Directory.CreateDirectory(levelDirectoryPath);

        // Local calendar date; a new day starts at number 0 because only files with today's prefix
        // are searched.
        var dateString = DateTime.Today.ToString("yyyy-MM-dd");
        // Создаем объект LogFileInfo на основе найденных файлов лога. Если таких нет, то с нуля.
        var logFileInfo = Directory.GetFiles(levelDirectoryPath, $"{dateString}*.log")
                              .Select(x =>
                              {
                                  var info = new LogFileInfo(); 
                                  // Files whose names do not split into four dot-separated parts
                                  // are ignored instead of failing the lookup.
                                  try{ info.InitFromPath(x); }catch{ return null; }
                                  return info;
                              })
                              .Where(x => x is not null)
                              .MaxBy(x => x!.Number)
                          ?? new LogFileInfo { Level = logLevelName, DateString = dateString };
        // Создаем номер для следующего файла
        if (maxFileSize > 0 && logFileInfo.FileMbSize > maxFileSize)
        {
            // Only the highest-numbered file is checked, so the number goes up by one at most per
            // call.
            logFileInfo.Number += 1;
        }
        
        return Path.Combine(levelDirectoryPath, logFileInfo.GetName());
    }
    /// <summary>
    /// Пишет переданную строку в указанный файл. 
    /// </summary>
    /// <param name="path">Полный путь к файлу</param>
    /// <param name="content">Строка, которая будет записана в конец файла</param>
    private static void WriteToFile(string path, string content)
    {
        var iter = 0;
        var waitTime = TimeSpan.FromMilliseconds(100);
        // Retries up to 100 times, 100 ms apart (about 10 s), for files held by another writer;
        // the last failure is thrown to the caller, which reports it.
        do
        {
            try { File.AppendAllText(path, content); }
            catch { iter++; if (iter == 100) throw; Thread.Sleep(waitTime); continue; }
            break;
        } while (iter < 100);
    }
    /// <summary>
    /// Перемещает лог-файл в архив, исходный файл удаляется
    /// </summary>
    /// <param name="file">Объект FileInfo</param>
    /// <param name="archiveDirectoryPath">Полный путь к директории архива. Если директории нет - создается</param>
    private static void SendFileToArchive(FileInfo file, string archiveDirectoryPath)
    {
        if (!Directory.Exists(archiveDirectoryPath)) Directory.CreateDirectory(archiveDirectoryPath);
        if (!file.Exists) return;
        try
        {
            // Создание временной директории
            var tempDir = Path.Combine(archiveDirectoryPath, $"~temp-{file.Name.Replace(".", null)}");
            // Clears leftovers from an earlier failed attempt so the move does not collide, unless
            // the file itself was left there, and then it is zipped from there.
            if (Directory.Exists(tempDir) && file.DirectoryName != Path.GetFullPath(tempDir)) Directory.Delete(tempDir, true); 
            Directory.CreateDirectory(tempDir);
            // Перемещение fileInfo из родительской директории
            file.MoveTo(Path.Combine(tempDir, file.Name));
            // создание ZipFile из временной директории в директории архива
            ZipFile.CreateFromDirectory(tempDir, $"{Path.Combine(archiveDirectoryPath, 
                $"{file.Name}(в архиве с {DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff")}).zip")}");
            // Удаление временной директории
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
        }
        catch { }
    }

    /// <summary>
    /// Объект-информер подходящего по параметрам лог-файла.
    /// В Number содержится наибольший номер среди подходящих по общим чертам файлов.
    /// </summary>
    private class LogFileInfo
    {
        internal string DateString { get; set; }
        internal string Level { get; set; }
        internal int Number { get; set; }
        internal double FileMbSize { get; private set; }
        internal string GetName() => $"{DateString}.{Level}.{Number}.log";
        public void InitFromPath(string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            if (fileInfo.Exists == false) throw new ArgumentException($"{nameof(filePath)} - не существует.");
            var parts = fileInfo.Name.Split('.');
            if (parts.Length != 4) throw new ArgumentException($"{nameof(fileInfo)} - выбран неверный файл.");
            DateString = parts[0];
            Level = parts[1];
            // An unparsable number counts as 0.
            Number = int.TryParse(parts[2], out var val) ? val : 0;
            // Size in MB: 1,048,576 bytes = 1 MB, so a 3,145,728-byte file gives 3.0.
            FileMbSize = fileInfo.Length / 1_048_576d;
        }
    }

}
