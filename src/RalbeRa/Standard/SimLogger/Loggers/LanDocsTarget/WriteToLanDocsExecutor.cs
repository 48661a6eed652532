/*
 * Writes logger records into a LanDocs object and reads them back as output records. ExecuteAsync
 * validates the ExecutionInputData, deserializes two JSON settings blocks from the container
 * parameters, builds a SOAP or Web API provider, connects and creates one object whose columns
 * hold the record fields. ReadLogs takes connection options and the object definition directly,
 * turns an OutputRecordFilter into LanDocs constraints and maps the returned rows back into
 * OutputRecord values. Both methods write progress text into the shared _state dictionary, which
 * GetStatus hands out as the same live instance.
 */
using RalbeRa.Standard.LanDocsConnector.Constraints;
using RalbeRa.Standard.LanDocsConnector.Options;
using RalbeRa.Standard.LanDocsConnector.Options.Enums;
using RalbeRa.Standard.LanDocsConnector.Providers;
using RalbeRa.Standard.LanDocsConnector.Providers.Soap;
using RalbeRa.Standard.LanDocsConnector.Providers.WebApi;
using RalbeRa.Standard.LanDocsConnector.Services.BMService31;
using RalbeRa.Standard.QueueExecutionManagerInterfaces;
using RalbeRa.Standard.SimLoggerInterfaces;
using RalbeRa.Standard.SimLoggerInterfaces.Records;
using RalbeRa.Standard.SimLoggerInterfaces.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RalbeRa.Standard.SimLogger.Loggers.LanDocsTarget
{
    /// <summary>
    /// Исполнитель записи информации из запросов логгера
    /// </summary>
    internal class WriteToLanDocsExecutor : IExecutor, ISimLoggerReader
    {
        /// <summary>
        /// Статус исполнителя
        /// </summary>
        private readonly Dictionary<string, string> _state = new()
        {
            {"Старт в", DateTime.Now.ToLoggerDefaultFormat()},
            {"Статус", $"Проверка входных данных"}
        };

        /// <summary>
        /// Выполняет асинхронную запись входящих данных.
        /// </summary>
        /// <param name="input">Входные данные</param>
        /// <returns>Объект <see cref="ExecutionResult"/> с информацией о состоянии исполнителя и выполненным действии</returns>
        public Task<ExecutionResult> ExecuteAsync(object input)
        {
            // The method does no awaiting, so every outcome, including every failure, is returned
            // as an already completed task with Success set to false rather than as a thrown
            // exception.
            if (input is not ExecutionInputData inputData || inputData.LoggerOptions == null || inputData.Record == null)
                return Task.FromResult(new ExecutionResult()
                {
                    Success = false,
                    Message = "Входной параметр не является объектом типа ExecutionInputData",
                    OutputData = null
                });

            //Получение опций записи в LanDocs для дочернего контейнера
            var containerOptions = inputData.LoggerOptions.OtherContainersOptions?
                .FirstOrDefault(x => x.Name == "WriteToLanDocsExecutor")?
                .Parameters;
            // Parameters come from the first OtherContainersOptions entry named
            // "WriteToLanDocsExecutor". Its keys are WriteToLanDocsOptions property names, and
            // each value is the JSON text of that property.
            if (containerOptions == null)
                return Task.FromResult(new ExecutionResult()
                {
                    Success = false,
                    Message = "Входной параметр не является объектом типа ExecutionInputData, либо параметры для WriteToLanDocsExecutor не переданы в исполнитель.",
                    OutputData = null
                });

            //Проверка настроек соединения с LanDocs
            if (!containerOptions.ContainsKey(nameof(WriteToLanDocsOptions.ServerObjectDefinition)))
                return Task.FromResult(new ExecutionResult()
                {
                    Success = false,
                    Message = "Входной параметр не является объектом типа ExecutionInputData, либо параметры для ServerObjectDefinition не переданы в исполнитель.",
                    OutputData = null
                });
            // Declared outside the try so the deserialized definition stays usable after the
            // catch, which returns early.
            WriteToLandocsServerObjectDefinition objectDefinition;
            try
            {
                // A JSON literal null deserializes to null, so it is turned into an exception and
                // reported through the same catch as malformed JSON.
                objectDefinition = System.Text.Json.JsonSerializer.Deserialize<WriteToLandocsServerObjectDefinition>(containerOptions[nameof(WriteToLanDocsOptions.ServerObjectDefinition)])
                    ?? throw new Exception("Объект не может быть десериализован в тип WriteToLandocsServerObjectDefinition");
            }
            catch (Exception ex)
            {
                // The deserializer's message is appended so the caller can see which part of the
                // JSON failed.
                return Task.FromResult(new ExecutionResult()
                {
                    Success = false,
                    Message = "Не удалось десериализовать настройки ServerObjectDefinition. " + ex.Message,
                    OutputData = null
                });
            }
            // ConnectionOptions is checked only after ServerObjectDefinition parsed, so a result
            // reports only the first missing or broken block.
            if (!containerOptions.ContainsKey(nameof(WriteToLanDocsOptions.ConnectionOptions)))
                return Task.FromResult(new ExecutionResult()
                {
                    Success = false,
                    Message = "Входной параметр не является объектом типа ExecutionInputData, либо параметры для ConnectionOptions не переданы в исполнитель.",
                    OutputData = null
                });
            LanDocsConnectionOptions connectionOptions;
            try
            {
                // Parsed the same way as the object definition, with a null result also treated as
                // a failure.
                connectionOptions = System.Text.Json.JsonSerializer.Deserialize<LanDocsConnectionOptions>(containerOptions[nameof(WriteToLanDocsOptions.ConnectionOptions)])
                    ?? throw new Exception("Объект не может быть десериализован в тип LanDocsConnectionOptions");
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ExecutionResult()
                {
                    Success = false,
                    Message = "Не удалось десериализовать настройки ConnectionOptions. " + ex.Message,
                    OutputData = null
                });
            }

            // From here on, any exception is caught at the end and turned into a failed result.
            // This covers an unknown connection type, a failed connect and a failed create.
            try
            {
                //Получение провайдера для работы с логом
                _state["Статус"] = "Установка подключения к LanDocs";
                // Only the sub-options matching ConnectionType are passed on. Any other enum value
                // throws ArgumentOutOfRangeException, which the outer catch reports.
                ILanDocsProvider landocsProvider = connectionOptions.ConnectionType switch
                {
                    LanDocsConnectionType.Soap => new LanDocsSoapProvider(connectionOptions.SoapConnectionOptions),
                    LanDocsConnectionType.WebApi => new LanDocsWebApiProvider(connectionOptions.WebApiConnectionOptions),
                    _ => throw new ArgumentOutOfRangeException(nameof(WriteToLanDocsOptions.ConnectionOptions)),
                };

                //Выполнение логирования в LanDocs
                try
                {
                    landocsProvider.Connect(true);
                }
                catch (Exception ex)
                {
                    // Rethrown with the original as inner exception. The outer catch then puts its
                    // message into the result text.
                    throw new Exception("Не удалось подключиться к провайдеру LanDocs" + ex.Message, ex);
                }

                // Создание записи в LanDocs
                _state["Статус"] = "Создание записи лога в LanDocs.";

                // получение значения флага указателей на ошибку
                string internalExceptionString = string.Empty;
                // A record without an exception leaves the exception column as an empty string.
                if (inputData.Record.InternalException != null)
                {
                    // DoNotDisplay writes only the fixed marker "InternalException". HideDetails
                    // writes the top message. ShowAllExceptions writes the chain of messages.
                    // TransferEnvironmentNotSupported, the options default, writes
                    // Exception.ToString(), which includes the type and stack trace.
                    internalExceptionString = objectDefinition.ExceptionsDisplayTypes switch
                    {
                        ExceptionsDisplayTypes.DoNotDisplay => "InternalException",
                        ExceptionsDisplayTypes.HideDetails => inputData.Record.InternalException.Message,
                        ExceptionsDisplayTypes.ShowAllExceptions => BuildErrorDescriptionText(inputData.Record.InternalException),
                        ExceptionsDisplayTypes.TransferEnvironmentNotSupported => inputData.Record.InternalException.ToString(),
                        _ => string.Empty,
                    };
                }

                // Column names and values are two parallel arrays: five fixed fields first, then
                // the AdditionalInformation entries. Position i of one array pairs with position i
                // of the other, so the code relies on Keys and Values enumerating in the same
                // order. The registration time is the moment of writing, formatted with
                // DateTimeFormat or "O" when that is blank. Levels are stored as a comma list, for
                // example flags 1 and 4 become "0x00000001, 0x00000004".
                var landocsObjectId = landocsProvider.CreateObject(
                    objectDefinition.CreateOperationTypeId,
                    objectDefinition.LandocsLogsObjectName,
                    "0",
                    // Колонки из описания логгера
                    new[]
                    {
                        objectDefinition.RegistrationDateTimeFieldName,
                        objectDefinition.RecordLevelsFieldName,
                        objectDefinition.SenderIdFieldName,
                        objectDefinition.MessageFieldName,
                        objectDefinition.InternalExceptionFieldName,
                    }
                    // Дополнительные колонки
                    .Concat(inputData.Record.AdditionalInformation?.Keys.ToArray() ?? Array.Empty<string>())
                    .ToArray(),
                    // Значения колонок из описания логгера
                    new[]
                    {
                        DateTime.Now.ToString(string.IsNullOrWhiteSpace(objectDefinition.DateTimeFormat) ? "O" : objectDefinition.DateTimeFormat),
                        Enum.GetValues<RecordLevels>()
                            .Where(x => inputData.Record.Level.HasFlag(x))
                            .Select(x => "0x" + ((int)x).ToString("X8"))
                            .Aggregate((a, b) => a + ", " + b),
                        inputData.Record.SenderId ?? string.Empty,
                        inputData.Record.Message,
                        internalExceptionString,
                    }
                    // Дополнительные колонки
                    .Concat(inputData.Record.AdditionalInformation?.Values.ToArray() ?? Array.Empty<string>())
                    .ToArray()
                );

                // A returned id below 1 is taken to mean the server created nothing, even though
                // no exception was thrown.
                if (landocsObjectId < 1)
                    return Task.FromResult(new ExecutionResult()
                    {
                        Success = false,
                        Message = "Объект LanDocs не создан по неуказанной сервером причине. Проверьте настройки логгера и сервера.",
                        OutputData = null
                    });
                // The new object id is returned both in the message text and as OutputData.
                return Task.FromResult(new ExecutionResult() 
                {
                    Success = true,
                    Message = "Запись лога создана в LanDocs под id = " + landocsObjectId,
                    OutputData = landocsObjectId
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ExecutionResult()
                {
                    Success = false,
                    Message = "Ошибка записи лога в LanDocs. " + ex.Message,
                    OutputData = null
                });
            }
        }

        /// <summary>
        /// Получает подробное состояние из сборщика
        /// </summary>
        /// <returns>Запись состояния из сборщика</returns>
        public Dictionary<string, string> GetStatus()
            => _state;

        /// <summary>
        /// Функция для чтения логов LanDocs
        /// </summary>
        /// <param name="filter">Фильтр</param>
        /// <param name="inputs">Доп. параметры</param>
        /// <returns>Список логов из LanDocs</returns>
        public IEnumerable<OutputRecord> ReadLogs(OutputRecordFilter filter, params object[] inputs)
        {
            // The filter and settings do not come from ExecutionInputData here. inputs[0] must be
            // LanDocsConnectionOptions and inputs[1] the object definition, otherwise an empty
            // sequence is returned.
            if (inputs.Length < 2 
                || inputs[0] is not LanDocsConnectionOptions connectionOptions 
                || inputs[1] is not WriteToLandocsServerObjectDefinition objectDefinition)
                return Array.Empty<OutputRecord>();

            // This writes to the same dictionary as ExecuteAsync, so GetStatus shows whichever
            // method ran last.
            _state["Статус"] = "Сбор логов для вызывающего кода";

            // подключение
            ILanDocsProvider? landocsProvider = connectionOptions.ConnectionType switch
            {
                LanDocsConnectionType.Soap => new LanDocsSoapProvider(connectionOptions.SoapConnectionOptions),
                LanDocsConnectionType.WebApi => new LanDocsWebApiProvider(connectionOptions.WebApiConnectionOptions),
                _ => null
            };
            // An unknown connection type yields an empty result instead of an exception, unlike
            // ExecuteAsync.
            if (landocsProvider == null)
                return Array.Empty<OutputRecord>();
            // A failed connect is swallowed, so callers cannot tell it apart from a query with no
            // matches.
            try
            { landocsProvider.Connect(true); }
            catch { return Array.Empty<OutputRecord>(); }

            //Формирование фильтрации записей из LanDocs
            var queryConstraints = new List<ConstraintElement>();
            // One Like comparison per flag set in filter.Levels, joined by OR. The value is the
            // eight hex digits without the "0x" prefix that ExecuteAsync writes, so flag 4
            // searches for "00000004".
            queryConstraints.Add(new ConstraintGroup(
                LanDocs.Constraints.Operations.GroupOperation.OR,
                Enum.GetValues<RecordLevels>()
                    .Where(x => filter.Levels.HasFlag(x))
                    .Select(x => new ConstraintComparison(
                        LanDocs.Constraints.Operations.ComparisonOperation.Like,
                        objectDefinition.RecordLevelsFieldName,
                        ((int)x).ToString("X8")
                    )).ToArray()
            ));

            // Both bounds are exclusive (More and Less) and are sent in the DateTimeFormat the
            // entries were written with.
            string dateTimeFormat = string.IsNullOrWhiteSpace(objectDefinition.DateTimeFormat) ? "O" : objectDefinition.DateTimeFormat;
            // Each date bound is added only when the filter supplies it, so an open range sends no
            // date constraint.
            if (filter.FromDateTime.HasValue)
                queryConstraints.Add(new ConstraintComparison(
                    LanDocs.Constraints.Operations.ComparisonOperation.More,
                    objectDefinition.RegistrationDateTimeFieldName,
                    filter.FromDateTime.Value.ToString(dateTimeFormat)));

            if (filter.ToDateTime.HasValue)
                queryConstraints.Add(new ConstraintComparison(
                    LanDocs.Constraints.Operations.ComparisonOperation.Less,
                    objectDefinition.RegistrationDateTimeFieldName,
                    filter.ToDateTime.Value.ToString(dateTimeFormat)));

            // A blank SenderIdContains adds no sender constraint.
            if (!string.IsNullOrWhiteSpace(filter.SenderIdContains))
                queryConstraints.Add(new ConstraintComparison(
                    LanDocs.Constraints.Operations.ComparisonOperation.Like,
                    objectDefinition.SenderIdFieldName,
                    filter.SenderIdContains));


            try
            {
                // All constraints are joined with AND. A row must therefore match at least one
                // requested level plus every given date bound and sender filter.
                var records = landocsProvider.GetObjectList(
                    objectDefinition.LandocsLogsObjectName,
                    GroupAttributes.ActualByData,
                    null,
                    new ConstraintGroup(
                        LanDocs.Constraints.Operations.GroupOperation.AND,
                        queryConstraints.ToArray()));
                // Only the first table of the returned DataSet is read. A null set, no tables or
                // no rows all give an empty array.
                if (records == null || records.Tables.Count == 0 || records.Tables[0].Rows.Count == 0)
                    return Array.Empty<OutputRecord>();

                // A blank or absent field name gives level 0, a null time or an empty string.
                // Levels are read back by parsing each comma part as hex and summing, so
                // "0x00000001, 0x00000004" becomes 5. A time that fails DateTime.TryParse becomes
                // null. Every column outside the five mapped fields goes into
                // AdditionalInformation. ToArray runs the mapping inside the try, so a conversion
                // error returns an empty array.
                return records.Tables[0].Rows
                    .Cast<System.Data.DataRow>()
                    .Select(x => new OutputRecord()
                    {
                        Container = RecordContainers.OtherContainer,
                        OtherContainerName = "WriteToLanDocs",
                        Level = (RecordLevels)(string.IsNullOrWhiteSpace(objectDefinition.RecordLevelsFieldName) || !x.Table.Columns.Contains(objectDefinition.RecordLevelsFieldName) ? 0 :
                            x[objectDefinition.RecordLevelsFieldName].ToString()?.Split(',').Select(y => Convert.ToInt32(y.Trim(), 16)).Sum() ?? 0),
                        DateTime = string.IsNullOrWhiteSpace(objectDefinition.RegistrationDateTimeFieldName) || !x.Table.Columns.Contains(objectDefinition.RegistrationDateTimeFieldName) ? null :
                            DateTime.TryParse(x[objectDefinition.RegistrationDateTimeFieldName].ToString(), out var loggedTime) ? loggedTime : null,
                        SenderId = string.IsNullOrWhiteSpace(objectDefinition.SenderIdFieldName) || !x.Table.Columns.Contains(objectDefinition.SenderIdFieldName) ? string.Empty : x[objectDefinition.SenderIdFieldName].ToString(),
                        Message = string.IsNullOrWhiteSpace(objectDefinition.MessageFieldName) || !x.Table.Columns.Contains(objectDefinition.MessageFieldName) ? string.Empty : x[objectDefinition.MessageFieldName].ToString(),
                        ExceptionDescription = string.IsNullOrWhiteSpace(objectDefinition.InternalExceptionFieldName) || !x.Table.Columns.Contains(objectDefinition.InternalExceptionFieldName) ? string.Empty : x[objectDefinition.InternalExceptionFieldName].ToString(),
                        Guid = string.Empty,
                        AdditionalInformation = x.Table.Columns.Cast<System.Data.DataColumn>().Where(y => !new[]
                            {
                                objectDefinition.RegistrationDateTimeFieldName,
                                objectDefinition.RecordLevelsFieldName,
                                objectDefinition.SenderIdFieldName,
                                objectDefinition.MessageFieldName,
                                objectDefinition.InternalExceptionFieldName,
                            }
                            .Contains(y.ColumnName))
                            .ToDictionary(y => y.ColumnName, y => x[y.ColumnName].ToString() ?? string.Empty)
                    }).ToArray();
            }
            catch { return Array.Empty<OutputRecord>(); }
        }

        /// <summary>
        /// Формирует текст с сообщениями ошибки и всех вложенных ошибок
        /// </summary>
        /// <param name="ex">Ошибка</param>
        /// <param name="start">Начало текста</param>
        /// <returns>Текст описания ошибки</returns>
        internal static string BuildErrorDescriptionText(Exception ex, string? start = null)
        {
            // A blank start is replaced by the default prefix before it is used.
            if (string.IsNullOrWhiteSpace(start))
                start = "Ошибки: ";
            // Recursion ends at the innermost exception, whose message closes the text.
            if (ex.InnerException == null)
                return start + ex.Message;
            // The same start is passed down, so the prefix repeats at every level. For an outer
            // "A" with inner "B" the result is "Ошибки: A -> Ошибки: B".
            return start + ex.Message + " -> " + BuildErrorDescriptionText(ex.InnerException, start);
        }
    }
}
