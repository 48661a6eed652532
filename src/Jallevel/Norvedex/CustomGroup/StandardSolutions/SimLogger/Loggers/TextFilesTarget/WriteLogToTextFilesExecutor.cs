/*
 * Formats one log record as a single JSON line and appends it to date-stamped log files under a
 * configured directory, then tidies that directory. ExecuteAsync checks the input and the level
 * filter, builds the line, and writes it to a common file, a per-level file, or both.
 * ProvideLogFilePath picks each target and moves to a higher file number once the current file is
 * over the size limit. Unless a static flag shows upkeep already under way, the call then zips old
 * .log files into an Archive folder and deletes old archives. Progress and the last failure are
 * kept in a status dictionary that GetStatus returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManagerInterfaces;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger.Loggers.TextFilesTarget
{
    /// <summary>
    /// All work runs synchronously inside ExecuteAsync, which returns already-completed tasks, so
    /// retries in WriteToFile block the calling thread.
    /// </summary>
    internal class WriteLogToTextFilesExecutor : IExecutor
    {
        /// <summary>
        /// Per-instance status map: the start time and current stage are set here, and the catch in
        /// ExecuteAsync adds error, stack trace and source-record entries.
        /// </summary>
        private readonly Dictionary<string, string> _state = new()
                                                             {
                                                                 { "Старт в", DateTime.Now.ToLoggerDefaultFormat() },
                                                                 { "Статус", "Подготовка" }
                                                             };

        private static readonly JsonSerializerOptions SerializerOptions = new()
                                                                          {
                                                                              IgnoreReadOnlyFields = true,
                                                                              IgnoreReadOnlyProperties = true,
                                                                              Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.Cyrillic),
                                                                              ReadCommentHandling = JsonCommentHandling.Skip,
                                                                              WriteIndented = false
                                                                          };
        
        /// <summary>
        /// Describes one log file whose name has four dot-separated parts: date, level, number and
        /// the "log" extension.
        /// </summary>
        private class LogFileInfo
        {
            internal string DateString { get; set; }

            internal string Level { get; set; }

            internal int Number { get; set; }

            internal double FileMbSize { get; private set; }

            /// <summary>
            /// Rebuilds the name from its parts, so after Number is incremented it names the next
            /// file in the sequence.
            /// </summary>
            internal string GetName()
            {
                return $"{DateString}.{Level}.{Number}.log";
            }

            /// <summary>
            /// Throws when the file is missing or its name does not split into exactly four parts;
            /// ProvideLogFilePath catches this and skips such files.
            /// </summary>
            public void InitFromPath(string filePath)
            {
                var fileInfo = new FileInfo(filePath);

                if (!fileInfo.Exists)
                {
                    throw new ArgumentException("filePath - не существует.");
                }

                var parts = fileInfo.Name.Split('.');

                if (parts.Length != 4)
                {
                    throw new ArgumentException("fileInfo - выбран неверный файл.");
                }

                DateString = parts[0];

                Level = parts[1];

                // A number part that does not parse counts as 0 rather than failing.
                Number = int.TryParse(parts[2], out var num) ? num : 0;

                // Converts bytes to binary megabytes, for example 5,242,880 bytes gives 5.0.
                FileMbSize = fileInfo.Length / 1_048_576.0;
            }
        }

        /// <summary>
        /// Static, so it is shared by every executor instance; while set, later calls only write
        /// and skip the archive and delete passes.
        /// </summary>
        private static bool IsArchivingProcessRunning { get; set; }

        public Task<ExecutionResult> ExecuteAsync(object input)
        {
            // The message names only the wrong input type, though missing options or a missing
            // record also lead here.
            if (input is not ExecutionInputData inputData || inputData.LoggerOptions == null || inputData.Record == null)
            {
                return Task.FromResult(new ExecutionResult
                                       {
                                           Success = false,
                                           Message = $"Входной параметр не является объектом типа {nameof(ExecutionInputData)}",
                                           OutputData = null
                                       });
            }

            var options = inputData.LoggerOptions.TextFilesOptions;

            var record = inputData.Record;
            
            // WriteLevels is a bit mask: with levels 1 and 4 enabled, a level-2 record gives 1|4 &
            // 2 = 0 and is reported as not written.
            if ((options.WriteLevels & record.Level) == 0)
            {
                return Task.FromResult(new ExecutionResult
                                       {
                                           Success = false,
                                           Message = "Лог указанного уровня " + record.Level + " не подлежит записи в файлы в соответствии с текущими настройками TextFilesOptions"
                                       });
            }
            
            // Builds the flat record that is serialized; the time uses the configured format, or
            // "O" (round-trip ISO 8601) when none is set.
            var txtRecord = new TextFileRecord
                            {
                                RegisteredAt = record.DateTime.ToString(string.IsNullOrWhiteSpace(options.DateTimeFormat) ? "O" : options.DateTimeFormat),
                                Level = record.Level,
                                LevelName = Enum.GetName(typeof(RecordLevels), record.Level)?.PadRight(7, ' '),
                                SenderId = record.SenderId,
                                Message = record.Message,
                                AdditionalInformation = record.AdditionalInformation,
                                ExceptionDescription = record.InternalException?.GetExceptionString(options.InternalExceptionsDisplay)
                            };

            var content = JsonSerializer.Serialize(txtRecord, SerializerOptions) + Environment.NewLine;
            
            // The record is serialized before this check, so a missing directory is only found
            // after that work is done.
            if (string.IsNullOrWhiteSpace(options.LogsDirectoryAbsolutePath))
            {
                return Task.FromResult(new ExecutionResult
                                       {
                                           Success = false,
                                           Message = "Сообщение лога не может быть записано: в текущих настройках TextFilesOptions не указан общий путь для хранения файлов лога."
                                       });
            }

            // Tracks whether this call set the static flag, so the catch clears it only in that
            // case and leaves a flag set by another call alone.
            var archivingStarted = false;

            try
            {
                var successfulWriting = false;

                var errorStringBuilder = new StringBuilder();

                if (options.WriteToCommonFile)
                {
                    _state["Статус"] = "Запись в общий файл";

                    var logLevelName = "Common";

                    // ProvideLogFilePath sits outside the inner try, so a failure choosing or
                    // creating the folder goes to the outer catch and is reported as a global
                    // error.
                    var commonFileAbsolutePath = ProvideLogFilePath(options.LogsDirectoryAbsolutePath, logLevelName, options.MaxLogFileMbSize);

                    try
                    {
                        WriteToFile(commonFileAbsolutePath, content);

                        // A write that works to either file makes the result successful.
                        successfulWriting = true;
                    }
                    catch (Exception exception)
                    {
                        errorStringBuilder.AppendLine("Ошибка записи лога в общий файл: " + exception.Message + ". ");
                    }
                }

                if (options.WriteToSeparateFilesByLevel)
                {
                    _state["Статус"] = "Запись в частный файл лога";

                    // Uses the enum member name as the folder and file level part; a value with no
                    // single named member falls back to "Other".
                    var logLevelName = Enum.GetName(record.Level) ?? "Other";

                    var levelFileAbsolutePath = ProvideLogFilePath(options.LogsDirectoryAbsolutePath, logLevelName, options.MaxLogFileMbSize);

                    try
                    {
                        WriteToFile(levelFileAbsolutePath, content);

                        successfulWriting = true;
                    }
                    catch (Exception exception)
                    {
                        errorStringBuilder.Append("Ошибка записи лога в частный файл " + logLevelName + ": " + exception.Message);
                    }
                }

                // When upkeep is already running, the write result is returned at once; Success
                // stays false only if neither file got the line.
                if (IsArchivingProcessRunning)
                {
                    return Task.FromResult(new ExecutionResult
                                           {
                                               Success = successfulWriting,
                                               Message = errorStringBuilder.ToString()
                                           });
                }
                
                IsArchivingProcessRunning = true;

                archivingStarted = true;

                var archiveDirectoryPath = Path.Combine(options.LogsDirectoryAbsolutePath, "Archive");

                if (!Directory.Exists(archiveDirectoryPath))
                {
                    Directory.CreateDirectory(archiveDirectoryPath);
                }

                // A value of zero or less turns archiving off.
                if (options.ArchivingTimeSpanInDays > 0)
                {
                    var timeToArchive = TimeSpan.FromDays(options.ArchivingTimeSpanInDays);

                    // Searches subfolders too and selects files whose last write is older than the
                    // span, so the file still being written today is not picked.
                    var candidatesToArchive = Directory.GetFiles(options.LogsDirectoryAbsolutePath, "*.log", SearchOption.AllDirectories)
                                                       .Select(x => new FileInfo(x))
                                                       .Where(x => DateTime.Now - x.LastWriteTime > timeToArchive).ToArray();
                    
                    foreach (var file in candidatesToArchive)
                    {
                        SendFileToArchive(file, archiveDirectoryPath);
                    }
                }

                // Runs after archiving, so a zip made in this call has a fresh creation time and
                // is not deleted by the same pass.
                if (options.DeleteArchiveFilesTimeSpanInDays > 0)
                {
                    var deletionTimeSpan = TimeSpan.FromDays(options.DeleteArchiveFilesTimeSpanInDays);

                    // The pattern matches the names SendFileToArchive gives its zips; age is taken
                    // from the zip's creation time.
                    var candidatesToDelete = Directory.GetFiles(archiveDirectoryPath, "*(в архиве с *).zip")
                                                      .Select(x => new FileInfo(x))
                                                      .Where(x => DateTime.Now - x.CreationTime > deletionTimeSpan).ToArray();

                    foreach (var file in candidatesToDelete)
                    {
                        file.Delete();
                    }
                }

                // Cleared only on the normal path; if an exception is thrown, the catch clears it
                // instead.
                IsArchivingProcessRunning = false;
                
                return Task.FromResult(new ExecutionResult
                                       {
                                           Success = successfulWriting,
                                           Message = errorStringBuilder.ToString()
                                       });
            }
            catch (Exception exception)
            {
                if (archivingStarted)
                {
                    IsArchivingProcessRunning = false;
                }

                // The details are kept in the status map for GetStatus, and the caller gets only a
                // generic message.
                _state["Ошибка"] = exception.Message;
                _state["Трассировка ошибки"] = exception.StackTrace ?? string.Empty;
                _state["Исходный лог"] = JsonSerializer.Serialize(record);

                return Task.FromResult(new ExecutionResult
                                       {
                                           Success = false,
                                           Message = "Глобальная ошибка исполнителя логгирования. Подробности - в логе ошибок очереди."
                                       });
            }
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so the caller sees later updates.
        /// </summary>
        public Dictionary<string, string> GetStatus()
        {
            return _state;
        }

        /// <summary>
        /// Returns the path of today's current file for a level inside its own subfolder, creating
        /// the subfolder if needed.
        /// </summary>
        private static string ProvideLogFilePath(string baseLogsDirectory, string logLevelName, double maxFileSize = 0)
        {
            if (string.IsNullOrWhiteSpace(baseLogsDirectory) || string.IsNullOrWhiteSpace(logLevelName))
            {
                throw new ArgumentNullException($"{nameof(baseLogsDirectory)} или {nameof(logLevelName)} - не заполнены.");
            }

            var dir = Path.Combine(baseLogsDirectory, logLevelName);

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Only files whose names start with today's date take part, so each new day starts
            // again at number 0.
            var todayLogDate = DateTime.Today.ToString("yyyy-MM-dd");

            // Files whose names do not parse become null and are dropped; MaxBy returns null when
            // none are left.
            var lastLogFileInfo = Directory.GetFiles(dir, $"{todayLogDate}*.log")
                                           .Select(x =>
                                                   {
                                                       var info = new LogFileInfo();

                                                       try
                                                       {
                                                           info.InitFromPath(x);
                                                       }
                                                       catch
                                                       {
                                                           return null;
                                                       }

                                                       return info;
                                                   })
                                           .Where(x => x != null)
                                           .MaxBy(x => x.Number);

            // With no file yet today, the path is number 0, for example the
            // yyyy-MM-dd.Common.0.log pattern.
            if (lastLogFileInfo == null)
            {
                lastLogFileInfo = new LogFileInfo
                                  {
                                      Level = logLevelName,
                                      DateString = todayLogDate
                                  };
            }

            // Rolls over only after the limit is passed: with a 10 MB limit, file number 2 at 10.5
            // MB gives number 3, while at exactly 10 MB it is still used; zero turns the limit
            // off.
            if (maxFileSize > 0 && lastLogFileInfo.FileMbSize > maxFileSize)
            {
                lastLogFileInfo.Number++;
            }

            return Path.Combine(dir, lastLogFileInfo.GetName());
        }

        private static void WriteToFile(string path, string content)
        {
            const int tries = 100;
            const int step = 100;

            var count = 0;

            var waitTime = TimeSpan.FromMilliseconds(step);

            // This retries for up to 100 tries, 100 ms apart, which is about 10 seconds, to get
            // past a file held by another writer. When every try fails, the last error is thrown
            // to the caller, which reports it.
            while (count < tries)
            {
                try
                {
                    File.AppendAllText(path, content);
                    
                    break;
                }
                catch
                {
                    count++;

                    if (count == tries)
                    {
                        throw;
                    }

                    Thread.Sleep(waitTime);
                }
            }
        }

        /// <summary>
        /// Moves one file into a temporary folder beside the archives, zips that folder under a
        /// name with the file name and a timestamp, and then removes the folder.
        /// </summary>
        private static void SendFileToArchive(FileInfo file, string archiveDirectoryPath)
        {
            if (!Directory.Exists(archiveDirectoryPath))
            {
                Directory.CreateDirectory(archiveDirectoryPath);
            }

            if (!file.Exists)
            {
                return;
            }

            try
            {
                // Dots are removed so the temporary folder name has no extension. Any folder left
                // over from an earlier failed run is removed first, so the zip holds only this one
                // file, unless the file itself was left in it, and then it is zipped from there.
                var directoryNameTemp = Path.Combine(archiveDirectoryPath, "~temp-" + file.Name.Replace(".", string.Empty));

                // If the file already sits inside this temporary folder, the folder is kept so the
                // file is not deleted with it.
                if (Directory.Exists(directoryNameTemp) && file.DirectoryName != Path.GetFullPath(directoryNameTemp))
                {
                    Directory.Delete(directoryNameTemp, true);
                }

                Directory.CreateDirectory(directoryNameTemp);

                // The move takes the file out of the logs tree, so a later scan does not archive
                // it again.
                file.MoveTo(Path.Combine(directoryNameTemp, file.Name));

                ZipFile.CreateFromDirectory(directoryNameTemp, Path.Combine(archiveDirectoryPath, $"{file.Name}(в архиве с {DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff")}).zip"));

                // The empty catch below lets any failure end quietly, leaving the file wherever
                // the last step put it, so upkeep continues with the next file.
                if (Directory.Exists(directoryNameTemp))
                {
                    Directory.Delete(directoryNameTemp, true);
                }
            }
            catch
            {
            }
        }
    }
}
