/*
 * Accepts log records and sends each to the targets its flags and the options allow. Console
 * output is written at once on the caller's thread, while text-file and external targets are
 * queued as named tasks on a task manager whose per-name limits are built in the constructor. Task
 * names are the prefix plus a target name, so the names enqueued in Log must match the keys
 * registered there. Reading goes the other way: it gathers records from text files and from
 * external reader assemblies loaded by name, then sorts the merged list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.ObjectsFactory;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Queue;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger.Loggers.ConsoleTarget;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger;

public sealed class Logger
{
    /// <summary>
    /// Joined with a target name to form a task key, e.g. "WriteLogTo" + "TextFiles"; ReadLogs also
    /// appends "Executor" to find an external reader.
    /// </summary>
    private const string TaskPrefix = "WriteLogTo";

    private readonly LoggerOptions _settings;
    private readonly TaskManager _taskManager;

    private readonly Factory<ISimLoggerReader> _externalReadersFactory;

    private WriteLogToConsoleLogger ConsoleLogger { get; } = new();

    public Logger(LoggerOptions? options = null)
    {
        // Process-wide setting, applied on every construction, so non-ASCII message text reaches
        // the console as UTF-8.
        Console.OutputEncoding = Encoding.UTF8;
        _settings = options ?? new LoggerOptions();
        //настройки диспетчера задач
        var taskManagerSettings = new TaskManagerSettings
        {
            LoggingLevel = QueueExecutionManager.Tools.Logging.LoggingLevels.Errors,
            QueueLengthLimit = 100,
            QueueTimeCooldownMilliseconds = 500,
            TasksLimits = new Dictionary<string, int>
            {
                { TaskPrefix + "Console", 1 },
                { TaskPrefix + "TextFiles", 1 }
            },
            ExternalExecutorsDirectory = _settings.OtherContainersDirectory,
            ResponseHoldingSeconds = 1
        };
        if (_settings.OtherContainersOptions?.Any() == true)
        {
            // Containers with a blank name get no limit entry; a repeated name, or one equal to
            // Console or TextFiles, makes Dictionary.Add throw and the constructor fail.
            foreach (var containerOptions in _settings.OtherContainersOptions.Where(container => !string.IsNullOrWhiteSpace(container.Name)))
            {
                taskManagerSettings.TasksLimits.Add(TaskPrefix + containerOptions.Name, containerOptions.MaxThreadsCountLimit);
            }
        }
        _taskManager = new TaskManager(taskManagerSettings);
        // Reads external reader types from the same directory the task manager is given for
        // external executors.
        _externalReadersFactory = new Factory<ISimLoggerReader>(_settings.OtherContainersDirectory);
    }

    /// <summary>
    /// Drops the record unless its level shares a bit with the levels to log and at least one
    /// container flag is set; the caller's record is changed in place, since a blank sender is
    /// replaced with the default.
    /// </summary>
    public void Log(InputRecord record)
    {
        // Если тип записи не в перечне логгируемых или контейнеры не указаны , то отказываемся от записи
        if ((record.Level & _settings.RecordLevelsToLog) == RecordLevels.None || record.AddToContainers == 0)
        {
            return;
        }
        //и формируем один объект для всех
        if (string.IsNullOrWhiteSpace(record.SenderId))
        {
            record.SenderId = _settings.DefaultSenderId;
        }
        var input = new ExecutionInputData
        {
            LoggerOptions = _settings,
            Record = record
        };
        //логгирование в консоль
        if ((record.AddToContainers & RecordContainers.Console) > 0 && _settings.ConsoleLogOptions.Enabled)
        {
            ConsoleLogger.WriteLog(record, _settings.ConsoleLogOptions);
        }
        //логгирование в текстовые файлы
        if ((record.AddToContainers & RecordContainers.TextFiles) > 0 && _settings.TextFilesOptions.Enabled)
        {
            _taskManager.NewTask(TaskPrefix + "TextFiles", input);
        }
        if ((record.AddToContainers & RecordContainers.OtherContainer) > 0 && _settings.OtherContainersOptions?.Any() == true)
        {
            foreach (var otherContainer in
                     _settings.OtherContainersOptions)
            {
                // Each configured container gets its own task, e.g. Name "Db" enqueues
                // "WriteLogToDb", and every task shares the same input object.
                _taskManager.NewTask(TaskPrefix + otherContainer.Name, input);
            }
        }
    }

    /// <summary>
    /// Each of the four helpers only builds an InputRecord with a fixed level and passes it to Log;
    /// by default they target RecordContainers.Any.
    /// </summary>
    public void LogDebug(string message, string? sender = null, RecordContainers containers = RecordContainers.Any, Dictionary<string, string>? additionalInformation = null)
    {
        Log(new InputRecord
        {
            Message = message, SenderId = sender, Level = RecordLevels.Debug, AddToContainers = containers, AdditionalInformation = additionalInformation
        });
    }

    public void LogInfo(string message, string? sender = null, RecordContainers containers = RecordContainers.Any, Dictionary<string, string>? additionalInformation = null)
    {
        Log(new InputRecord
        {
            Message = message, SenderId = sender, Level = RecordLevels.Information, AddToContainers = containers, AdditionalInformation = additionalInformation
        });
    }

    public void LogWarning(string message, string? sender = null, RecordContainers containers = RecordContainers.Any, Dictionary<string, string>? additionalInformation = null)
    {
        Log(new InputRecord
        {
            Message = message, SenderId = sender, Level = RecordLevels.Warning, AddToContainers = containers, AdditionalInformation = additionalInformation
        });
    }

    public void LogError(string message, string? sender = null, RecordContainers containers = RecordContainers.Any, Exception? internalException = null, Dictionary<string, string>? additionalInformation = null)
    {
        Log(new InputRecord
        {
            Message = message, SenderId = sender, InternalException = internalException, AdditionalInformation = additionalInformation, Level = RecordLevels.Error, AddToContainers = containers
        });
    }

    /// <summary>
    /// Returns null only when no RecordContainers value is contained in the filter, otherwise an
    /// array that may be empty; Console has no case below, so console output is never read back.
    /// </summary>
    public OutputRecord[]? ReadLogs(OutputRecordFilter filter)
    {
        // Every defined value contained in filter.Container, so a filter of
        // TextFiles|OtherContainer reaches both cases below.
        var containers = Enum.GetValues(typeof(RecordContainers)).Cast<RecordContainers>().Where(x=>filter.Container.HasFlag(x)).ToArray();
        var result = new List<OutputRecord>();
        if(!containers.Any())
        {
            return null;
        }
        foreach (var container in containers)
        {
            switch (container)
            {
                case RecordContainers.TextFiles:
                {
                    // A null result, as for a missing directory, adds nothing.
                    var logsFromTextFiles = new Loggers.TextFilesTarget.TextFilesLogReader().ReadFromFiles(filter, _settings.TextFilesOptions.LogsDirectoryAbsolutePath)?.ToArray();
                    if(logsFromTextFiles?.Any()==true)
                    {
                        result.AddRange(logsFromTextFiles);
                    }
                    break;
                }
                case RecordContainers.OtherContainer:
                {
                    if (_settings.OtherContainersOptions?.Any() == true)
                    {
                        foreach (var containerOptions in _settings.OtherContainersOptions)
                        {
                            // For a container named Db the type name is "WriteLogToDbExecutor",
                            // loaded from "WriteLogToDbExecutor.dll"; a null reader skips that
                            // container.
                            var name = TaskPrefix+containerOptions.Name+"Executor";
                            var reader = _externalReadersFactory.GetObject(name, name+".dll");
                            if (reader != null)
                            {
                                var logsFromExternal = reader.ReadLogs(filter, containerOptions).ToArray();
                                if(logsFromExternal.Any())
                                {
                                    result.AddRange(logsFromExternal);
                                }
                            }
                        }
                    }
                    break;
                }
            }   
        }
        // Puts text-file and external records into one order using OutputRecord's own comparison.
        result.Sort();
        return result.ToArray();
    }
}
