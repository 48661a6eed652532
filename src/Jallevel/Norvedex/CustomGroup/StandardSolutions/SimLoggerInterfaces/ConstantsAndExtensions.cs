/*
 * Shared display helpers for records: level names, the logger's default time text, and an
 * exception's text for each display mode.
 */
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger.Loggers.LanDocsTarget;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces;

public static class ConstantsAndExtensions
{
    /// <summary>
    /// Names of the levels as they are shown.
    /// </summary>
    public static readonly IReadOnlyDictionary<RecordLevels, string> RecordLevelsNames = new Dictionary<RecordLevels, string>
    {
        { RecordLevels.None, "NONE" },
        { RecordLevels.Debug, "DEBUG" },
        { RecordLevels.Information, "INFO" },
        { RecordLevels.Warning, "WARNING" },
        { RecordLevels.Error, "ERROR" },
        { RecordLevels.All, "ALL" }
    };

    /// <summary>
    /// This is 24-hour time with milliseconds. The console tests expect this shape when
    /// DateTimeFormat is unset.
    /// </summary>
    public static string ToLoggerDefaultFormat(this DateTime dateTime)
    {
        return dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
    }

    public static string GetExceptionString(this Exception exception, ExceptionsDisplayTypes displayType)
    {
        // InternalName ignores the exception entirely. MessageAndParent uses the LanDocs
        // executor's helper, which takes in inner exceptions. Any value outside the four named
        // modes gives an empty string.
        return displayType switch
        {
            ExceptionsDisplayTypes.InternalName => "InternalException",
            ExceptionsDisplayTypes.OnlyMessage => exception.Message,
            ExceptionsDisplayTypes.MessageAndParent => WriteLogToLanDocsExecutor.GetAllErrorsFromException(exception),
            ExceptionsDisplayTypes.Detail => exception.ToString(),
            _ => string.Empty
        };
    }
}
