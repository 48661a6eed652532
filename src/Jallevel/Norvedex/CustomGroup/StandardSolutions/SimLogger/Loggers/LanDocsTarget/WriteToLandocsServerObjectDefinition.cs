using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;
using System;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger.Loggers.LanDocsTarget;

/// <summary>
/// Настройки сервера LanDocs
/// </summary>
public class WriteToLandocsServerObjectDefinition
{
    /// <summary>
    /// Код операции создания объекта LanDocs с логом
    /// </summary>
    public Int64 CreateOperationTypeId { get; set; }

    /// <summary>
    /// Имя объекта - словаря с логами в LanDocs
    /// </summary>
    public String LandocsLogsObjectName { get; set; } = "CustomLogsVocabulary";

    /// <summary>
    /// Имя поля в объекте- словаре, содержащего дату и время регистрации записи в LanDocs
    /// </summary>
    public String RegistrationDateTimeFieldName { get; set; } = "RegisteredAt";

    /// <summary>
    /// Имя поля, в котором перечислены уровни записи в журнал
    /// </summary>
    public String RecordLevelsFieldName { get; set; } = "Levels";

    /// <summary>
    /// Имя поля, содержащего id процесса, создавшего запись в журнале
    /// </summary>
    public String SenderIdFieldName { get; set; } = "SenderId";

    /// <summary>
    /// Имя поля, содержащего основное сообщение записи
    /// </summary>
    public String MessageFieldName { get; set; } = "Message";

    /// <summary>
    /// Имя поля, содержащего информацию об исключении
    /// </summary>
    public String InternalExceptionFieldName { get; set; } = "Exception";

    /// <summary>
    /// Форматирование данных ошибки
    /// </summary>
    public ExceptionsDisplayTypes ExceptionsDisplayTypes { get; set; } = ExceptionsDisplayTypes.Detail;

    /// <summary>
    /// Формат записи даты и времени в LanDocs
    /// </summary>
    public String DateTimeFormat { get; set; } = "O";
}
