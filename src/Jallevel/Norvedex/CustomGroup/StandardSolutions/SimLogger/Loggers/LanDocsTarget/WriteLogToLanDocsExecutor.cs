/*
 * Writes log records to a LanDocs server as new objects and reads them back, running as a queue
 * executor so that logging callers do not wait. ExecuteAsync checks the input, deserializes the
 * "ServerObjectDefinition" and "ConnectionOptions" JSON strings from the "LanDocs" container
 * parameters, connects through a SOAP or WebAPI provider chosen by ConnectionType, and creates one
 * object whose field names and values line up by position. ReadLogs uses the same two settings to
 * connect, builds AND/OR constraint groups from the filter, and maps the returned rows back into
 * OutputRecord values. Both methods overwrite the "Статус" entry of one shared state dictionary,
 * which GetStatus hands out. Despite the Task signature, ExecuteAsync does all its work before
 * returning an already completed task.
 */
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManagerInterfaces;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;
using LanDocs.Constraints;
using LanDocs.Constraints.Operations;
using LanDocs.Options;
using LanDocs.Options.Enums;
using LanDocs.Providers;
using LanDocs.Providers.SOAP;
using LanDocs.Providers.WebAPI;
using LanDocs.Services.BMService31;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using ISimLoggerReader = Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.ISimLoggerReader;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger.Loggers.LanDocsTarget;

/// <summary>
/// Executor для фоновой задачи, чтобы процессы, логирующие не ждали ответа
/// </summary>
internal class WriteLogToLanDocsExecutor : IExecutor, ISimLoggerReader
{
    /// <summary>
    /// Состояние
    /// </summary>
    private readonly Dictionary<string, string> _state = new()
    {
        { "Старт в", DateTime.Now.ToLoggerDefaultFormat() },
        { "Статус", "Проверка входных данных" }
    };

    /// <see cref="IExecutor.ExecuteAsync(Object)"/>
    public Task<ExecutionResult> ExecuteAsync(Object input)
    {
        // Сначала проверка входных параметров

        if (input is not ExecutionInputData { LoggerOptions: not null, Record: not null } executionInputData)
        {
            // Returned as a completed task rather than thrown, so the queue receives a failed
            // result; the same pattern holds for every validation step below.
            return Task.FromResult(new ExecutionResult
            {
                Success = false,
                Message = "Входной параметр не является объектом типа ExecutionInputData",
                OutputData = null
            });
        }

        // Parameters are looked up by the exact container name "LanDocs", whose task is
        // "WriteLogToLanDocs". A missing options list or no match both lead to the failure below.
        var curExecutorParameters = executionInputData.LoggerOptions.OtherContainersOptions?
            .FirstOrDefault(x => x.Name == "LanDocs")
            ?.Parameters;

        // A null result here covers both a missing OtherContainersOptions list and the absence of
        // a container named "LanDocs".
        if (curExecutorParameters == default)
        {
            return Task.FromResult(new ExecutionResult
            {
                Success = false,
                Message =
                    "Входной параметр не является объектом типа ExecutionInputData, либо параметры для " +
                    "LanDocs не переданы в исполнитель.",
                OutputData = null
            });
        }

        // The key is checked before indexing, because indexing a dictionary with a missing key
        // would throw instead of producing this message.
        if (!curExecutorParameters.ContainsKey("ServerObjectDefinition"))
        {
            return Task.FromResult(new ExecutionResult
            {
                Success = false,
                Message =
                    "Входной параметр не является объектом типа ExecutionInputData, либо параметры для " +
                    "ServerObjectDefinition не переданы в исполнитель.",
                OutputData = null
            });
        }

        WriteToLandocsServerObjectDefinition serverObjectDefinition;

        try
        {
            // A JSON literal null deserializes to null; turning it into an exception lets one
            // catch report both that case and malformed JSON with the same message prefix.
            serverObjectDefinition = JsonSerializer.Deserialize<WriteToLandocsServerObjectDefinition>(
                                         curExecutorParameters["ServerObjectDefinition"])
                                     ?? throw new Exception(
                                         "Объект не может быть десериализован в тип " +
                                         "WriteToLandocsServerObjectDefinition");
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ExecutionResult
            {
                Success = false,
                Message = "Не удалось десериализовать настройки ServerObjectDefinition. " + ex.Message,
                OutputData = null
            });
        }

        // Checked only after the object definition is parsed, so when both settings are bad the
        // caller sees the definition error first.
        if (!curExecutorParameters.ContainsKey("ConnectionOptions"))
        {
            return Task.FromResult(new ExecutionResult
            {
                Success = false,
                Message =
                    "Входной параметр не является объектом типа ExecutionInputData, либо параметры для " +
                    "ConnectionOptions не переданы в исполнитель.",
                OutputData = null
            });
        }

        LanDocsConnectionOptions lanDocsConnectionOptions;

        try
        {
            // Same pattern as the definition: null becomes an exception, and any parse error ends
            // in a failed result without touching the server.
            lanDocsConnectionOptions = JsonSerializer.Deserialize<LanDocsConnectionOptions>(
                                           curExecutorParameters["ConnectionOptions"])
                                       ?? throw new Exception(
                                           "Объект не может быть десериализован в тип " + nameof(LanDocsConnectionOptions));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ExecutionResult
            {
                Success = false,
                Message = "Не удалось десериализовать настройки ConnectionOptions. " + ex.Message,
                OutputData = null
            });
        }

        // Далее выполнение входной работы

        try
        {
            // 1.Подключение к LanDocs

            _state["Статус"] = "Установка подключения к LanDocs";

            // Any ConnectionType other than SOAP or WebAPI throws here; the outer catch turns that
            // into a failed result, unlike ReadLogs, which returns an empty list for the same
            // case.
            ILanDocsProvider selectedLanDocsProvider = lanDocsConnectionOptions.ConnectionType switch
            {
                LanDocsConnectionType.SOAP => new LanDocsSOAPProvider(
                    lanDocsConnectionOptions.SOAPConnectionOptions),
                LanDocsConnectionType.WebAPI => new LanDocsWebAPIProvider(
                    lanDocsConnectionOptions.WebAPIConnectionOptions),
                _ => throw new ArgumentOutOfRangeException("ConnectionOptions")
            };

            try
            {
                // A connection error is wrapped with a LanDocs-specific message and rethrown, so
                // the outer catch reports it with the original exception attached.
                selectedLanDocsProvider.Connect(true);
            }
            catch (Exception ex)
            {
                throw new Exception("Не удалось подключиться к провайдеру LanDocs" + ex.Message, ex);
            }

            // 2. Создание записи в LanDocs
            _state["Статус"] = "Создание записи лога в LanDocs.";

            // The two arrays must stay parallel: five configured field names pair with five fixed
            // values, then the record's AdditionalInformation keys pair with its values in the
            // dictionary's enumeration order. Levels are written as every RecordLevels value that
            // HasFlag reports as set, each as "0x" plus eight hex digits, joined by ", ". For
            // example, a level combining flags with values 1 and 4 gives "0x00000001, 0x00000004",
            // with the None entry also present as the ReadLogs comment describes. The date uses
            // DateTimeFormat, falling back to "O" when it is blank. The exception field depends on
            // ExceptionsDisplayTypes and is empty when there is no exception.
            var newId = selectedLanDocsProvider.CreateObject(
                serverObjectDefinition.CreateOperationTypeId,
                serverObjectDefinition.LandocsLogsObjectName,
                "0",
                new[]
                    {
                        serverObjectDefinition.RegistrationDateTimeFieldName, serverObjectDefinition.RecordLevelsFieldName,
                        serverObjectDefinition.SenderIdFieldName, serverObjectDefinition.MessageFieldName, serverObjectDefinition.InternalExceptionFieldName
                    }
                    .Concat(executionInputData.Record.AdditionalInformation?.Keys.ToArray() ?? Array.Empty<String>())
                    .ToArray(),
                new[]
                    {
                        DateTime.Now.ToString(string.IsNullOrWhiteSpace(serverObjectDefinition.DateTimeFormat)
                                                  ? "O"
                                                  : serverObjectDefinition.DateTimeFormat),
                        Enum.GetValues<RecordLevels>()
                            .Where(x => executionInputData.Record.Level.HasFlag(x))
                            .Select(x => "0x" + ((Int32)x).ToString("X8"))
                            .Aggregate((a, b) => a + ", " + b),
                        executionInputData.Record.SenderId ?? String.Empty, executionInputData.Record.Message,
                        executionInputData.Record.InternalException is not null
                            ? serverObjectDefinition.ExceptionsDisplayTypes switch
                            {
                                ExceptionsDisplayTypes.InternalName => "InternalException",
                                ExceptionsDisplayTypes.OnlyMessage => executionInputData.Record.InternalException
                                   .Message,
                                ExceptionsDisplayTypes.MessageAndParent => GetAllErrorsFromException(
                                    executionInputData
                                       .Record.InternalException),
                                ExceptionsDisplayTypes.Detail => executionInputData.Record.InternalException
                                   .ToString(),
                                _ => String.Empty
                            }
                            : String.Empty
                    }
                    .Concat(executionInputData.Record.AdditionalInformation?.Values.ToArray() ?? Array.Empty<String>())
                    .ToArray()
            );

            // An id below 1 is treated as a refusal by the server even though no exception was
            // raised.
            if (newId < 1)
            {
                return Task.FromResult(new ExecutionResult
                {
                    Success = false,
                    Message = "Объект LanDocs не создан по неуказанной сервером причине. Проверьте " +
                              "настройки логгера и сервера.",
                    OutputData = null
                });
            }

            // The new id goes both into the message and into OutputData, so the caller can use it
            // without parsing the text.
            return Task.FromResult(new ExecutionResult
            {
                Success = true,
                Message = "Запись лога создана в LanDocs под id = " + newId,
                OutputData = newId
            });
        }

        catch (Exception ex)
        {
            // Catches the unknown-connection-type error, the wrapped connection error and any
            // failure inside CreateObject. This includes Aggregate, which throws if no level value
            // matched.
            return Task.FromResult(new ExecutionResult
            {
                Success = false,
                Message = "Ошибка записи лога в LanDocs. " + ex.Message,
                OutputData = null
            });
        }
    }

    /// <summary>
    /// Метод для разбора очереди связанных ошибок
    /// </summary>
    /// <param name="ex"> Корневая ошибка</param>
    /// <param name="start"> Строка вывода</param>
    /// <returns> Отчет об ошибках</returns>
    static internal string GetAllErrorsFromException(Exception ex, string start = null)
    {
        // A blank start, including the default null, is replaced with the standard prefix.
        if (String.IsNullOrWhiteSpace(start))
        {
            start = "Ошибки: ";
        }

        // Recurses down the InnerException chain and passes the same prefix at every level, so
        // each message is prefixed again. For an outer "A" with inner "B", the result is "Ошибки:
        // A -> Ошибки: B". A single exception with no inner one gives just "Ошибки: A".
        return ex.InnerException is null
                   ? start + ex.Message
                   : start + ex.Message + " -> " + GetAllErrorsFromException(ex.InnerException, start);
    }

    /// <see cref="IExecutor.GetStatus"/>
    public Dictionary<String, String> GetStatus()
    {
        // Returns the executor's own dictionary rather than a copy, so a caller holding it sees
        // later status changes.
        return _state;
    }

    /// <see cref="ISimLoggerReader.ReadLogs"/>
    public IEnumerable<OutputRecord> ReadLogs(OutputRecordFilter filter, params Object[] inputs)
    {
        // Expects the container's options, whose parameters hold both settings as JSON as in
        // ExecuteAsync, or the connection options first and the object definition second. Anything
        // else gives an empty result.
        if (inputs is [OtherContainerOptions { Parameters: { } parameters }])
        {
            // A missing key throws from the indexer and bad JSON throws from the serializer; both
            // end in an empty result rather than an error.
            try
            {
                // Replaces the container options with the typed pair, so the check below handles
                // both accepted input shapes the same way.
                inputs = new Object[]
                {
                    JsonSerializer.Deserialize<LanDocsConnectionOptions>(parameters["ConnectionOptions"])!,
                    JsonSerializer.Deserialize<WriteToLandocsServerObjectDefinition>(parameters["ServerObjectDefinition"])!
                };
            }
            catch
            {
                return Array.Empty<OutputRecord>();
            }
        }

        // Reached both after the conversion above and when typed settings were passed directly;
        // wrong order or fewer than two inputs yields no records.
        if (inputs.Length < 2
            || inputs[0] is not LanDocsConnectionOptions lanDocsConnectionOptions
            || inputs[1] is not WriteToLandocsServerObjectDefinition serverObjectDefinition)
        {
            return Array.Empty<OutputRecord>();
        }

        // Overwrites the same status entry ExecuteAsync uses, so the status shows whichever
        // operation on this instance ran last.
        _state["Статус"] = "Сбор логов для вызывающего кода";

        // An unknown connection type yields null here instead of throwing, and the null check
        // below turns it into an empty result.
        var selectedLanDocsProvider = lanDocsConnectionOptions.ConnectionType switch
        {
            LanDocsConnectionType.SOAP => new LanDocsSOAPProvider(lanDocsConnectionOptions.SOAPConnectionOptions),
            LanDocsConnectionType.WebAPI => new LanDocsWebAPIProvider(lanDocsConnectionOptions
                                                                         .WebAPIConnectionOptions),
            _ => default(ILanDocsProvider)
        };

        if (selectedLanDocsProvider is null)
        {
            return Array.Empty<OutputRecord>();
        }

        try
        {
            // A connection failure is swallowed, and the caller gets an empty sequence as if no
            // logs existed.
            selectedLanDocsProvider.Connect(true);
        }
        catch
        {
            return Array.Empty<OutputRecord>();
        }

        // Top-level conditions collected here are later joined with AND; the level conditions form
        // one nested OR group inside it.
        var constraintsForFiltering = new List<ConstraintElement>();

        //Конструкция для удобства формирования фильтров. Every record's levels field holds
        // 0x00000000 for None, so None is left out of the conditions.
        var levelConstraints = Enum.GetValues<RecordLevels>()
            .Where(x => x != RecordLevels.None && filter.Levels.HasFlag(x))
            .Select(x => new ConstraintComparison(ComparisonOperation.LIKE, serverObjectDefinition.RecordLevelsFieldName,
                                                 ((Int32)x).ToString("X8")))
            .Cast<ConstraintElement>()
            .ToArray();

        // A record passes if it matches any one selected level, and it must also pass all the date
        // and sender conditions. The pattern is the eight hex digits without the "0x" prefix, so
        // it matches the text ExecuteAsync wrote.
        constraintsForFiltering.Add(new ConstraintGroup(GroupOperation.OR, levelConstraints));

        // The range bounds are sent in the DateTimeFormat the entries were written with.
        var dateTimeFormat = string.IsNullOrWhiteSpace(serverObjectDefinition.DateTimeFormat) ? "O" : serverObjectDefinition.DateTimeFormat;

        // Each bound is optional; with neither set, records are not limited by registration date.
        if (filter.FromDateTime.HasValue)
        {
            // A lower bound on the registration field, formatted the same way the entries were
            // written.
            constraintsForFiltering.Add(new ConstraintComparison(
                                            ComparisonOperation.GEQ,
                                            serverObjectDefinition.RegistrationDateTimeFieldName,
                                            filter.FromDateTime.Value.ToString(dateTimeFormat)));
        }

        if (filter.ToDateTime.HasValue)
        {
            // An upper bound built the same way as the lower one.
            constraintsForFiltering.Add(new ConstraintComparison(
                                            ComparisonOperation.LEQ,
                                            serverObjectDefinition.RegistrationDateTimeFieldName,
                                            filter.ToDateTime.Value.ToString(dateTimeFormat)));
        }


        // A blank filter value adds no sender condition at all.
        if (!String.IsNullOrWhiteSpace(filter.SenderIdContains))
        {
            // The filter text is passed to the LIKE comparison unchanged.
            constraintsForFiltering.Add(new ConstraintComparison(
                                            ComparisonOperation.LIKE,
                                            serverObjectDefinition.SenderIdFieldName,
                                            filter.SenderIdContains));
        }

        try
        {
            // A single query whose root is an AND group containing the level OR group and the
            // optional comparisons.
            var dataSet = selectedLanDocsProvider.GetObjectList(
                serverObjectDefinition.LandocsLogsObjectName,
                GroupAttributes.WithoutAttributes,
                null,
                new ConstraintGroup(GroupOperation.AND, constraintsForFiltering.ToArray()));

            // No data set, no tables or no rows in the first table all give an empty sequence;
            // only the first table is read.
            if (dataSet is null || dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
            {
                return Array.Empty<OutputRecord>();
            }

            // Levels are written as comma-separated hex strings with a "0x" prefix, one per set
            // flag. Convert.ToInt32 with base 16 accepts that prefix, and summing the distinct
            // flag values rebuilds the combined value. For example, "0x00000001, 0x00000004" reads
            // back as 5. The projection runs here, so a parse error is caught by the surrounding
            // try.
            return dataSet.Tables[0].Rows.Cast<DataRow>()
                .Select(x => new OutputRecord
                {
                    Container = RecordContainers.OtherContainer, OtherContainerName = "WriteToLanDocs",
                    Level =
                        (RecordLevels)(string.IsNullOrWhiteSpace(serverObjectDefinition.RecordLevelsFieldName)
                        || !x.Table.Columns.Contains(serverObjectDefinition.RecordLevelsFieldName)
                            ? default
                            : x[serverObjectDefinition.RecordLevelsFieldName].ToString()
                             ?.Split(',')
                             .Select(y => Convert.ToInt32(y.Trim(), 16))
                             .Sum() ?? 0),
                    DateTime = string.IsNullOrWhiteSpace(serverObjectDefinition.RegistrationDateTimeFieldName)
                               || !x.Table.Columns.Contains(
                                   serverObjectDefinition.RegistrationDateTimeFieldName)
                                   ? default
                                   : DateTime.TryParse(
                                         x[serverObjectDefinition.RegistrationDateTimeFieldName].ToString(),
                                         out var z)
                                       ? z
                                       : null,
                    SenderId =
                        string.IsNullOrWhiteSpace(serverObjectDefinition.SenderIdFieldName)
                        || !x.Table.Columns.Contains(serverObjectDefinition.SenderIdFieldName)
                            ? String.Empty
                            : x[serverObjectDefinition.SenderIdFieldName].ToString(),
                    Message = string.IsNullOrWhiteSpace(serverObjectDefinition.MessageFieldName)
                              || !x.Table.Columns.Contains(serverObjectDefinition.MessageFieldName)
                                  ? String.Empty
                                  : x[serverObjectDefinition.MessageFieldName].ToString(),
                    ExceptionDescription = string.IsNullOrWhiteSpace(
                         serverObjectDefinition.InternalExceptionFieldName)
                                           || !x.Table.Columns.Contains(
                                               serverObjectDefinition.InternalExceptionFieldName)
                                               ? string.Empty
                                               : x[serverObjectDefinition.InternalExceptionFieldName].ToString(),
                    Guid = string.Empty,
                    AdditionalInformation = x.Table.Columns.Cast<DataColumn>()
                        .Where(y => !new[]
                        {
                            serverObjectDefinition.RegistrationDateTimeFieldName,
                            serverObjectDefinition.RecordLevelsFieldName,
                            serverObjectDefinition.SenderIdFieldName, serverObjectDefinition.MessageFieldName,
                            serverObjectDefinition.InternalExceptionFieldName
                        }.Contains(y.ColumnName))
                        .ToDictionary(y => y.ColumnName, y => x[y.ColumnName].ToString() ?? String.Empty)
                }).ToArray();
        }
        catch
        {
            // Query and projection errors both end here, so callers cannot tell a failed read from
            // an empty log.
            return Array.Empty<OutputRecord>();
        }
    }
}
