using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;
using System;
using System.Linq;
using System.Text;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger.Loggers.ConsoleTarget;

/// <summary> Класс, выполняющий запись в консоль. </summary>
internal class WriteLogToConsoleLogger
{
    // The console colour is shared by every thread, so setting it, writing and resetting it
    // happen under one lock.
    private static readonly object ConsoleLock = new();

    /// <summary> Записать данные в консоль. </summary>
    /// <param name="record"> Запись для сохранения. </param>
    /// <param name="options"> Настройки записи. </param>
    public void WriteLog(InputRecord record, ConsoleLogOptions options)
    {
        // Nothing is written when the options filter out every flag of the record's level, and a
        // null record or null options are skipped silently rather than thrown.
        if (record is null || options is null || (options.ShowLevels & record.Level) == RecordLevels.None)
        {
            return;
        }

        try
        {
            // Актуальные на запись уровни
            string levelsString = Enum.GetValues(typeof(RecordLevels)).Cast<RecordLevels>()
                .Where(x => x != RecordLevels.None && record.Level.HasFlag(x))
                .Select(x => ConstantsAndExtensions.RecordLevelsNames[x])
                .Aggregate((x, y) => x + ", " + y);

            // Добавляем информацию о записи, при необходимости добавляем информацию о дополнительных полях
            var message = new StringBuilder($"{(string.IsNullOrWhiteSpace(options.DateTimeFormat) ? record.DateTime.ToLoggerDefaultFormat() : record.DateTime.ToString(options.DateTimeFormat))} - " +
                $"{(string.IsNullOrWhiteSpace(record.SenderId) ? null : $"{record.SenderId} - ")}" +
                $"{(string.IsNullOrWhiteSpace(levelsString) ? ConstantsAndExtensions.RecordLevelsNames[RecordLevels.None] : levelsString)}: " + record.Message);

            // Aggregate without a seed throws on an empty sequence, so the Any check keeps an
            // empty dictionary from reaching it.
            if (record.AdditionalInformation != null && record.AdditionalInformation.Any()
                && options.AdditionalContentDisplay != ConsoleLogAdditionalContentDisplayTypes.Disabled)
            {
                // In one-line mode the details follow the message directly, e.g. "msg" then
                // "AdditionalInformation: a = 1; b = 2. ", with no separator before them.
                message.Append(options.AdditionalContentDisplay switch
                {
                    ConsoleLogAdditionalContentDisplayTypes.EnabledInOneLine =>
                    "AdditionalInformation: " + record.AdditionalInformation.Select(x => x.Key + " = " + x.Value).Aggregate((x, y) => x + "; " + y) + ". ",

                    ConsoleLogAdditionalContentDisplayTypes.EnabledInSeparateLine =>
                    Environment.NewLine + "\tAdditionalInformation:" + Environment.NewLine +
                    record.AdditionalInformation.Select(x => x.Key + " = " + x.Value).Aggregate((x, y) => x + Environment.NewLine + "\t\t" + y) + ".",

                    _ => null
                });
            }

            // Добавляем информацию о внутреннем исключении, если оно есть
            if (record.InternalException != null)
            {
                message.Append(record.InternalException.GetExceptionString(options.InternalExceptionsDisplay));
            }

            lock (ConsoleLock)
            {
                // Определяем цвет отображения из настроек
                if (options.ColorizeConsoleOutput)
                {
                    // Error is checked first, so a record flagged both Error and Warning is coloured
                    // dark red.
                    Console.ForegroundColor = record.Level.HasFlag(RecordLevels.Error) ? ConsoleColor.DarkRed :
                        record.Level.HasFlag(RecordLevels.Warning) ? ConsoleColor.DarkYellow :
                        record.Level.HasFlag(RecordLevels.Information) ? ConsoleColor.Gray : ConsoleColor.DarkGray;
                }

                // Выводим информацию на консоль
                Console.WriteLine(message.ToString());

                // Возвращаем цвет шрифта обратно при необходимости
                if (options.ColorizeConsoleOutput)
                {
                    // The colour is reset to Gray rather than to the colour that was set before this
                    // call.
                    Console.ForegroundColor = ConsoleColor.Gray;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while building or writing the entry, such as an unknown key in the level
            // names table or a bad date format, ends up here and is printed in red instead of
            // being rethrown to the caller.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("ГЛОБАЛЬНАЯ ОШИБКА ЗАПИСИ В КОНСОЛЬ:" + ex.Message);
            Console.ForegroundColor = ConsoleColor.Gray;
        }
    }
}
