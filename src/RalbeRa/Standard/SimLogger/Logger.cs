using RalbeRa.Standard.ObjectsFactory;
using RalbeRa.Standard.QueueExecutionManager.Queue;
using RalbeRa.Standard.QueueExecutionManager.Tools.Logging;
using RalbeRa.Standard.SimLogger.Loggers.ConsoleTarget;
using RalbeRa.Standard.SimLoggerInterfaces;
using RalbeRa.Standard.SimLoggerInterfaces.Records;
using RalbeRa.Standard.SimLoggerInterfaces.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RalbeRa.Standard.SimLogger
{
    /// <summary>
    /// Main logger class.
    /// </summary>
    public sealed class Logger
    {
        /// <summary>
        /// Task names are this prefix plus the container name; external reader types are looked up
        /// as prefix + name + "Executor".
        /// </summary>
        const string TaskPrefix = "WriteLogTo";

        private WriteLogToConsoleLogger ConsoleLogger { get; } = new WriteLogToConsoleLogger();

        private readonly LoggerOptions _settings;
        private readonly TaskManager _taskManager;
        private readonly Factory<ISimLoggerReader> _externalReadersFactory;


        /// <summary>
        /// Creates new instance of Logger with custom options if specified
        /// </summary>
        /// <param name="options"></param>
        public Logger(LoggerOptions? options = null)
        {
            _settings = options ?? new LoggerOptions();
            // Encoding is only changed on a real console; setting it when a stream is redirected
            // could affect the redirected output.
            if (!Console.IsErrorRedirected && !Console.IsInputRedirected && !Console.IsOutputRedirected)
            {
                Console.OutputEncoding = Encoding.UTF8;
            }


            // Console and text-file writes are limited to one task each so records are written in
            // order without file contention.
            TaskManagerSettings taskManagerSettings = new TaskManagerSettings
            {
                LoggingLevel = LoggingLevels.RoutineOperations,
                QueueLengthLimit = 100,
                QueueTimeCooldownMilliseconds = 100,
                TasksLimits = new Dictionary<string, int>()
                {
                    { "WriteLogToConsole", 1 },
                    { "WriteLogToTextFiles", 1 }
                },
                ExternalExecutorsDirectory = _settings.OtherContainersDirectory,
                ResponseHoldingSeconds = 1
            };


            if (_settings.OtherContainersOptions is not null && _settings.OtherContainersOptions.Any())
            {
                foreach (var container in _settings.OtherContainersOptions.Where(container => !string.IsNullOrWhiteSpace(container.Name)))
                {
                    // Adding a container whose name repeats another, or equals
                    // "Console"/"TextFiles", throws, because Add rejects duplicate keys.
                    taskManagerSettings.TasksLimits.Add(TaskPrefix + container.Name, container.MaxThreadsCountLimit);
                }
            }

            _taskManager = new TaskManager(taskManagerSettings);
            _externalReadersFactory = new Factory<ISimLoggerReader>(_settings.OtherContainersDirectory);
        }

        /// <summary>
        /// Logs record to containers what mentioned in the record settings
        /// </summary>
        /// <param name="record">Record.</param>
        public void Log(InputRecord record)
        {
            // A record is dropped when its level is not enabled or no container is requested.
            if ((record.Level & _settings.RecordLevelsToLog) == RecordLevels.None || record.AddToContainers == RecordContainers.None)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(record.SenderId))
            {
                // Blank sender ids are replaced here, so all containers receive the same default.
                record.SenderId = _settings.DefaultSenderId;
            }

            ExecutionInputData executionInput = new ExecutionInputData()
            {
                LoggerOptions = _settings,
                Record = record
            };

            if (record.AddToContainers.HasFlag(RecordContainers.Console))
            {
                if (_settings.ConsoleLogOptions.Enabled)
                {
                    // Console output is written synchronously on the caller's thread; the other
                    // containers are queued.
                    ConsoleLogger.WriteLog(record, _settings.ConsoleLogOptions);
                }
            }

            if (record.AddToContainers.HasFlag(RecordContainers.TextFiles))
            {
                if (_settings.TextFilesOptions.Enabled)
                {
                    _taskManager.NewTask("WriteLogToTextFiles", executionInput);
                }
            }

            if (record.AddToContainers.HasFlag(RecordContainers.AdditionalLoggers))
            {
                if (_settings.OtherContainersOptions is not null && _settings.OtherContainersOptions.Any())
                {
                    foreach (var container in _settings.OtherContainersOptions)
                    {
                        // Unlike the constructor, this loop does not skip blank names, so a task
                        // may be queued under the bare prefix, for which no limit was registered.
                        _taskManager.NewTask(TaskPrefix + container.Name, executionInput);
                    }
                }
            }
        }

        /// <summary>
        /// Logs to containers where Debug messages are enabled
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="sender">Message sender id.</param>
        /// <param name="containers">Containers where needs to log message (if they enabled).</param>
        /// <param name="additionalInformation">Additional information in key value pairs to save with the log.</param>
        public void LogDebug(
            string message,
            string? sender = null,
            RecordContainers containers = RecordContainers.All,
            Dictionary<string, string>? additionalInformation = null)
            => Log(new InputRecord()
            {
                Message = message,
                SenderId = sender,
                AdditionalInformation = additionalInformation,
                Level = RecordLevels.Debug,
                AddToContainers = containers
            });

        /// <summary>
        /// Logs to containers info level messages are enabled.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="sender">Message sender id.</param>
        /// <param name="containers">Containers where needs to log message (if they enabled).</param>
        /// <param name="additionalInformation">Additional information in key value pairs to save with the log.</param>
        public void LogInfo(
            string message,
            string? sender = null,
            RecordContainers containers = RecordContainers.All,
            Dictionary<string, string>? additionalInformation = null)
            => Log(new InputRecord()
            {
                Message = message,
                SenderId = sender,
                AdditionalInformation = additionalInformation,
                Level = RecordLevels.Info,
                AddToContainers = containers
            });

        /// <summary>
        /// Logs to containers where warnings are enabled.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="sender">Message sender id.</param>
        /// <param name="containers">Containers where needs to log message (if they enabled).</param>
        /// <param name="additionalInformation">Additional information in key value pairs to save with the log.</param>
        public void LogWarning(
            string message,
            string? sender = null,
            RecordContainers containers = RecordContainers.All,
            Dictionary<string, string>? additionalInformation = null)
            => Log(new InputRecord()
            {
                Message = message,
                SenderId = sender,
                AdditionalInformation = additionalInformation,
                Level = RecordLevels.Warning,
                AddToContainers = containers
            });

        /// <summary>
        /// Logs to containers where errors are enabled.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="sender">Message sender id.</param>
        /// <param name="containers">Containers where needs to log message (if they enabled).</param>
        /// <param name="additionalInformation">Additional information in key value pairs to save with the log.</param>
        public void LogError(
            string message,
            string? sender = null,
            RecordContainers containers = RecordContainers.All,
            Exception? internalException = null,
            Dictionary<string, string>? additionalInformation = null)
            => Log(new InputRecord()
            {
                Message = message,
                SenderId = sender,
                InternalException = internalException,
                AdditionalInformation = additionalInformation,
                Level = RecordLevels.Error,
                AddToContainers = containers
            });

        /// <summary>
        /// Read logs from log containers.
        /// </summary>
        /// <param name="filter">Depends on input mentioned Logs filter record.</param>
        /// <returns>Array of readed log records.</returns>
        public OutputRecord[]? ReadLogs(OutputRecordFilter filter)
        {
            // Every enum member whose bits are all in the filter is taken, including None (always)
            // and combined members such as All when they fit; only TextFiles and AdditionalLoggers
            // are handled below.
            var containersList = Enum.GetValues(typeof(RecordContainers)).Cast<RecordContainers>().Where(x => filter.Container.HasFlag(x))
                .ToArray();

            var readedRecords = new List<OutputRecord>();

            // Because None always passes HasFlag, this list is never empty and the null return is
            // not reached.
            if (!containersList.Any())
            {
                return null;
            }

            foreach(var container in containersList)
            {
                switch (container)
                {
                    case RecordContainers.TextFiles:
                        var textFileRecords = new Loggers.TextFilesTarget.TextFilesLogReader()
                            .ReadFromFiles(filter, _settings.TextFilesOptions.LogsDirectoryAbsolutePath)?.ToArray();

                        if (textFileRecords != null && textFileRecords.Any())
                        {
                            readedRecords.AddRange(textFileRecords);
                        }

                        break;
                    case RecordContainers.AdditionalLoggers:

                        if (_settings.OtherContainersOptions != null && _settings.OtherContainersOptions.Any())
                        {
                            foreach(var additionalLogger in _settings.OtherContainersOptions)
                            {
                                // Loading external reader
                                var nameOfReader = TaskPrefix + additionalLogger.Name + "Executor";
                                
                                // The reader is loaded from a DLL named like its type, from the
                                // other-containers directory; a missing reader is skipped.
                                var externalReader = _externalReadersFactory.GetObject(nameOfReader, nameOfReader + ".dll");
                                if (externalReader != null)
                                {
                                    var records = externalReader.ReadLogs(filter).ToArray();
                                    if (records.Any())
                                    {
                                        readedRecords.AddRange(records);
                                    }
                                }
                            }
                        }

                        break;
                }
            }
            
            // Sorting depends on OutputRecord's comparison; results from all containers are merged
            // into one ordered array.
            readedRecords.Sort();

            return readedRecords.ToArray();
        }
    }
}
