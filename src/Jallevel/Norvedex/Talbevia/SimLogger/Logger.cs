/*
 * Writes log records to the console directly, and to the text-file store and any configured
 * plug-in stores through tasks queued on a task manager; it also reads records back from the
 * text-file and plug-in stores. The constructor registers a per-name limit for each task name, and
 * Log and its level helpers filter a record and enqueue it under the matching name. ReadLogs loads
 * each plug-in's reader type from its executor assembly on first use, caches it by name, and
 * merges every store's results into one sorted array. Console output is never read back.
 */
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue;
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Logging;
using Jallevel.Norvedex.Talbevia.SimLogger.Loggers.ConsoleTarget;
using Jallevel.Norvedex.Talbevia.SimLogger.Loggers.TextFilesTarget;
using Jallevel.Norvedex.Talbevia.SimLoggerInterfaces;
using Jallevel.Norvedex.Talbevia.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.Talbevia.SimLoggerInterfaces.Settings;
using System.Text;

namespace Jallevel.Norvedex.Talbevia.SimLogger
{
    /// <summary>
    /// Класс записи сообщений в лог
    /// </summary>
    public sealed class Logger
    {
        /// <summary>
        /// Настройки текущей работы записи сообщений в лог
        /// </summary>
        private readonly LoggerOptions _settings;

        /// <summary>
        /// Менеджер заданий на запись логов (в т.ч. во внешние библиотеки)
        /// </summary>
        private readonly TaskManager _taskManager;

        /// <summary>
        /// This prefix is shared by task names and plug-in folder and assembly names. A store named
        /// Db is queued as task WriteLogToDb and is read through WriteLogToDbExecutor.dll.
        /// </summary>
        private const string TaskPrefix = "WriteLogTo";

        /// <summary>
        /// Экземпляр класса записи сообщения в консоль
        /// </summary>
        private WriteLogToConsoleLogger ConsoleLogger { get; } = new WriteLogToConsoleLogger();

        /// <summary>
        /// Типы, которые инициализируют чтение логов внешних библиотек
        /// </summary>
        private Dictionary<string, Type> OtherLogReaderTypesCache { get; } = new Dictionary<string, Type>();

        /// <param name="options">Настройки текущей работы записи сообщения в лог</param>
        public Logger(LoggerOptions? options = null)
        {
            // Иначе не выводит символы типа кавычек ≪≫
            Console.OutputEncoding = Encoding.UTF8;

            // A null argument means default options, so _settings is never null afterwards.
            _settings = options ?? new LoggerOptions();

            // The TasksLimits keys are the task names that Log enqueues under. WriteLogToTextFiles
            // matches the $"{TaskPrefix}TextFiles" task, and plug-in names are added next.
            var taskManagerSettings = new TaskManagerSettings
            {
                LoggingLevel = LoggingLevels.Info,
                QueueLengthLimit = 100,
                QueueTimeCooldownMilliseconds = 500,
                TasksLimits = new()
                {
                    { "WriteLogToConsole", 1 },
                    { "WriteLogToTextFiles", 1 }
                },
                ExternalExecutorsDirectory = _settings.OtherContainersDirectory,
                ResponseHoldingSeconds = 1
            };

            if (_settings.OtherContainersOptions?.Any() == true)
            {
                foreach (var container in _settings.OtherContainersOptions.Where(container => !string.IsNullOrWhiteSpace(container.Name)))
                {
                    // Dictionary.Add throws on a repeated key, so plug-in names must be unique and
                    // must not be Console or TextFiles. Stores with blank names get no limit
                    // entry.
                    taskManagerSettings.TasksLimits.Add(TaskPrefix + container.Name, container.MaxThreadsCountLimit);
                }
            }

            _taskManager = new TaskManager(taskManagerSettings);
        }

        /// <summary>
        /// Записывает сообщение в отслеживание выполнения текущей программы
        /// </summary>
        /// <param name="record">Сообщение, в реализации которых заложена запись о выполнении кода</param>
        public void Log(InputRecord record)
        {
            // Level and containers are flag sets. With RecordLevelsToLog = Warning | Error, a
            // Debug record shares no bit and is dropped here, as is a record aimed at no
            // container.
            if (((record.Level & _settings.RecordLevelsToLog) == 0) || (record.AddToContainers == 0))
            {
                return;
            }

            // The default sender is written into the caller's record object itself, before any
            // store sees it.
            if (string.IsNullOrWhiteSpace(record.SenderId))
            {
                record.SenderId = _settings.DefaultSenderId;
            }

            // One input object is shared by every task queued for this record, so all those tasks
            // see the same record instance.
            var executionInputData = new ExecutionInputData
            {
                LoggerOptions = _settings,
                Record = record
            };

            // Console output is written synchronously on the calling thread, while the other
            // stores are only enqueued here.
            if (record.AddToContainers.HasFlag(RecordContainers.CommonOutputStream) && _settings.ConsoleLogOptions.Enabled)
            {
                ConsoleLogger.WriteLog(record, _settings.ConsoleLogOptions);
            }

            if (record.AddToContainers.HasFlag(RecordContainers.TextFilesStorage) && _settings.TextFilesOptions.Enabled)
            {
                _taskManager.NewTask
                (
                    $"{TaskPrefix}TextFiles",
                    executionInputData
                );
            }

            // Every configured plug-in store gets a task named WriteLogTo plus its name, which is
            // the name whose limit the constructor registered.
            if (record.AddToContainers.HasFlag(RecordContainers.OtherImplementations) && _settings.OtherContainersOptions?.Any() == true)
            {
                foreach (var otherContainer in _settings.OtherContainersOptions)
                {
                    _taskManager.NewTask
                    (
                        TaskPrefix + otherContainer.Name,
                        executionInputData
                    );
                }
            }
        }

        /// <summary>
        /// Запись сообщения в отслеживание выполнения текущей программы
        /// </summary>
        /// <param name="message">Основное сообщение</param>
        /// <param name="sender">Отправитель сообщения/места записи</param>
        /// <param name="containers">Хранилища для записей всех уровней</param>
        /// <param name="additionalInformation">Дополнительная информация в записи о выполнении</param>
        public void LogDebug(
            string message, string? sender = null,
            RecordContainers containers = RecordContainers.All,
            Dictionary<string, string>? additionalInformation = null)
        {
            // The level helpers differ only in the level they set; LogError alone also carries an
            // exception.
            Log(new InputRecord
            {
                Message = message,
                SenderId = sender,
                AdditionalInformation = additionalInformation,
                Level = RecordLevels.Debug,
                AddToContainers = containers
            });
        }

        /// <summary>
        /// Запись сообщения в отслеживание выполнения текущей программы
        /// </summary>
        /// <param name="message">Основное сообщение</param>
        /// <param name="sender">Отправитель сообщения/места записи</param>
        /// <param name="containers">Места хранения записи</param>
        /// <param name="additionalInformation">Дополнительная информация в записи о выполнении</param>
        public void LogInfo(
            string message, string? sender = null,
            RecordContainers containers = RecordContainers.All,
            Dictionary<string, string>? additionalInformation = null)
        {
            Log(new InputRecord
            {
                Message = message,
                SenderId = sender,
                AdditionalInformation = additionalInformation,
                Level = RecordLevels.Info,
                AddToContainers = containers
            });
        }

        /// <summary>
        /// Запись сообщения в отслеживание выполнения текущей программы
        /// </summary>
        /// <param name="message">Основное сообщение</param>
        /// <param name="sender">Отправитель сообщения/места записи</param>
        /// <param name="containers">Места хранения записи</param>
        /// <param name="additionalInformation">Дополнительная информация в записи о выполнении</param>
        public void LogWarning(
            string message, string? sender = null,
            RecordContainers containers = RecordContainers.All,
            Dictionary<string, string>? additionalInformation = null)
        {
            Log(new InputRecord
            {
                Message = message,
                SenderId = sender,
                AdditionalInformation = additionalInformation,
                Level = RecordLevels.Warning,
                AddToContainers = containers
            });
        }

        /// <summary>
        /// Запись сообщения в отслеживание выполнения текущей программы
        /// </summary>
        /// <param name="message">Основное сообщение</param>
        /// <param name="sender">Отправитель сообщения/места записи</param>
        /// <param name="containers">Места хранения записи</param>
        /// <param name="internalException">Внутренняя ошибка</param>
        /// <param name="additionalInformation">Дополнительная информация в записи о выполнении</param>
        public void LogError(
            string message, string? sender = null,
            RecordContainers containers = RecordContainers.All,
            Exception? internalException = null, Dictionary<string, string>? additionalInformation = null)
        {
            Log(new InputRecord
            {
                Message = message,
                SenderId = sender,
                InternalException = internalException,
                AdditionalInformation = additionalInformation,
                Level = RecordLevels.Error,
                AddToContainers = containers
            });
        }

        /// <summary>
        /// Чтение логов
        /// </summary>
        /// <param name="filter">Фильтр на чтение</param>
        /// <returns>Записи</returns>
        public OutputRecord[]? ReadLogs(OutputRecordFilter filter)
        {
            // Every named RecordContainers value whose bits are all in the filter is listed. A
            // composite value such as All therefore appears when the filter holds every bit, and
            // it falls to the default branch below.
            var allowedContainersTypes = Enum.GetValues(typeof(RecordContainers))
                .Cast<RecordContainers>().Where(x => filter.Container.HasFlag(x)).ToArray();

            var logs = new List<OutputRecord>();
            // Null means the filter matched no container value; otherwise the result is an array,
            // which may be empty.
            if (!allowedContainersTypes.Any())
            {
                return null;
            }

            foreach (var container in allowedContainersTypes)
            {
                switch (container)
                {
                    case RecordContainers.TextFilesStorage:
                        // The reader returns null when the folder is missing or the filter
                        // excludes text files, and a null or empty result adds nothing.
                        var readResult = new TextFilesLogReader().ReadFromFiles(filter, _settings.TextFilesOptions.LogsDirectoryAbsolutePath)?.ToArray();
                        if (readResult != null && readResult.Any())
                        {
                            logs.AddRange(readResult);
                        }
                        break;
                    case RecordContainers.OtherImplementations:
                        if (_settings.OtherContainersOptions != null && _settings.OtherContainersOptions.Any())
                        {
                            foreach (var otherContainer in _settings.OtherContainersOptions)
                            {
                                // For a store named Db, the code looks in
                                // <OtherContainersDirectory>/WriteLogToDbExecutor and searches it
                                // recursively for WriteLogToDbExecutor.dll. The same name is the
                                // cache key.
                                var readerName = TaskPrefix + otherContainer.Name + "Executor";
                                // Only successful lookups are cached, so a store whose assembly or
                                // reader type is missing is searched for again on every call.
                                var readerType = OtherLogReaderTypesCache.GetValueOrDefault(readerName);

                                if (readerType == null)
                                {
                                    // This break leaves the loop over plug-in stores, so once the
                                    // plug-in folder is missing, no later store is tried during
                                    // this call.
                                    if (!Directory.Exists(_settings.OtherContainersDirectory)) // Если библиотек, из которых можно читать логи, нет
                                    {
                                        break;
                                    }

                                    if (string.IsNullOrWhiteSpace(otherContainer.Name))
                                    {
                                        continue; // Такие кейсы возможны с мусорными сообщениями, лучше их конкретно игнорировать.
                                    }

                                    // The search covers subfolders of the plug-in folder; a store
                                    // without that folder is skipped.
                                    if (!Directory.Exists(Path.Combine(_settings.OtherContainersDirectory, TaskPrefix + otherContainer.Name + "Executor")))
                                    {
                                        continue;
                                    }

                                    var executorAssemblyPath = Directory
                                        .GetFiles(
                                            Path.Combine(_settings.OtherContainersDirectory, TaskPrefix + otherContainer.Name + "Executor"),
                                            TaskPrefix + otherContainer.Name + "Executor.dll", SearchOption.AllDirectories
                                    ).FirstOrDefault();

                                    // When several files match, the first one returned is used.
                                    if (executorAssemblyPath == null)
                                    {
                                        continue;
                                    }

                                    try
                                    {
                                        // Each cache miss builds a new non-collectible context, so
                                        // a loaded executor stays in memory for the life of the
                                        // process. The cache prevents repeated loads for the same
                                        // store.
                                        var loadContext = new ExecutorLoadContext("ReadLogs" + otherContainer.Name + "DynamicExecutorContext",
                                            executorAssemblyPath);

                                        var executorAssembly = loadContext.LoadFromAssemblyPath(executorAssemblyPath);

                                        // The reader is the first non-interface type that
                                        // implements ISimLoggerReader and whose name contains the
                                        // store name. GetTypes can throw when a type fails to
                                        // load, and the catch below turns that into skipping the
                                        // store.
                                        readerType = executorAssembly.GetTypes().Where
                                            (type => typeof(ISimLoggerReader).IsAssignableFrom(type) && !type.IsInterface)
                                                .FirstOrDefault(x => x.Name.Contains(otherContainer.Name));

                                        if (readerType != null)
                                        {
                                            OtherLogReaderTypesCache[readerName] = readerType;
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                    catch
                                    {
                                        continue;
                                    }
                                }

                                if (readerType == null)
                                {
                                    continue;
                                }

                                // CreateInstance needs a public parameterless constructor. This
                                // call and ReadLogs sit outside the try, so their exceptions reach
                                // the caller.
                                var logReader = (ISimLoggerReader?)Activator.CreateInstance(readerType);
                                if (logReader != null)
                                {
                                    var logsFromOtherReader = logReader.ReadLogs(filter).ToArray();
                                    if (logsFromOtherReader.Any())
                                    {
                                        logs.AddRange(logsFromOtherReader);
                                    }
                                }
                            }
                        }
                        break;
                    // Console output cannot be read back, and composite values such as All also
                    // land here.
                    case RecordContainers.CommonOutputStream:
                    default:
                        continue;
                }
            }

            // Records from all stores are merged, then ordered by OutputRecord's own comparison.
            logs.Sort();
            return logs.ToArray();
        }
    }
}
