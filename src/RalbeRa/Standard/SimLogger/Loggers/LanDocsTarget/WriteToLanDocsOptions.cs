using RalbeRa.Standard.LanDocsConnector.Options;
using RalbeRa.Standard.SimLoggerInterfaces.Settings;
using System;

namespace RalbeRa.Standard.SimLogger.Loggers.LanDocsTarget
{
    /// <summary>
    /// Опции для записи в LanDocs
    /// </summary>
    public class WriteToLanDocsOptions
    {
        /// <summary>
        /// Опции соединения с LanDocs
        /// </summary>
        public LanDocsConnectionOptions ConnectionOptions { get; set; } = new();

        /// <summary>
        /// Определение объектов LanDocs для записи логов
        /// </summary>
        public WriteToLandocsServerObjectDefinition ServerObjectDefinition { get; set; } = new();
    }

    /// <summary>
    /// Описание словарей и полей LanDocs для записи логов
    /// </summary>
    public class WriteToLandocsServerObjectDefinition
    {
        /// <summary>
        /// Идентификатор действия в LanDocs для создания объектов
        /// </summary>
        public long CreateOperationTypeId { get; set; } = 0;

        /// <summary>
        /// Имя словаря для записи объектов
        /// </summary>
        public string LandocsLogsObjectName { get; set; } = "CustomLogsVocabulary";

        /// <summary>
        /// Имя поля LanDocs для времени регистрации записи в LanDocs
        /// </summary>
        public string RegistrationDateTimeFieldName { get; set; } = "RegisteredAt";

        /// <summary>
        /// Имя поля LanDocs для флагов записи
        /// </summary>
        public string RecordLevelsFieldName { get; set; } = "Levels";

        /// <summary>
        /// Имя поля LanDocs для отправителя записи 
        /// </summary>
        public string SenderIdFieldName { get; set; } = "SenderId";

        /// <summary>
        /// Имя поля LanDocs для сообщения записи
        /// </summary>
        public string MessageFieldName { get; set; } = "Message";

        /// <summary>
        /// Имя поля для записи подробностей об ошибке
        /// </summary>
        public string InternalExceptionFieldName { get; set; } = "Exception";

        /// <summary>
        /// Режим обработки указателей
        /// </summary>
        public ExceptionsDisplayTypes ExceptionsDisplayTypes { get; set; } = ExceptionsDisplayTypes.TransferEnvironmentNotSupported;

        /// <summary>
        /// Формат данных даты и времени в полях записи. 
        /// Формат по умолчанию - "yyyy-MM-ddTHH:mm:ss.fffffffK" (буква "O" в верхнем регистре)
        /// </summary>
        public string DateTimeFormat { get; set; } = "O";
    }
}
