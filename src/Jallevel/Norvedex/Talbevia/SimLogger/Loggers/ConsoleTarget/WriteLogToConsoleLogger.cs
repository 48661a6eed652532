/*
 * Formats one log record as a single console line and writes it, optionally coloured by level. A
 * record is skipped unless its level shares a bit with the options' level mask. The text is built
 * before the console lock is taken, so only the colour change, the write and the colour reset
 * happen inside the shared lock. Any exception is caught and printed in red as a one-line console
 * error, so callers never see it.
 */
using System;
using System.Linq;
using System.Text;
using Jallevel.Norvedex.Talbevia.SimLoggerInterfaces;
using Jallevel.Norvedex.Talbevia.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.Talbevia.SimLoggerInterfaces.Settings;

namespace Jallevel.Norvedex.Talbevia.SimLogger.Loggers.ConsoleTarget;

/// <summary>
/// Предоставляет механизм записи сообщений в консоль.
/// </summary>
internal class WriteLogToConsoleLogger
{
    // The console colour is shared by every thread, so setting it, writing and resetting it
    // happen under one lock.
    private static readonly object ConsoleLock = new();

    public void WriteLog(InputRecord record, ConsoleLogOptions options)
    {
        // The mask test drops records with no shared bit: for example, ShowLevels = Warnings and
        // Level = Operations gives 0, so nothing is written.
        if (record is null || options is null || (options.ShowLevels & record.Level) == 0) return;
        try
        {
            // Collects the display name of each defined flag whose bits are all set in Level,
            // skipping NotDefined, and joins them with ", ".
            var levels = Enum.GetValues(typeof(RecordLevels)).Cast<RecordLevels>()
                .Where(x => x != RecordLevels.NotDefined && record.Level.HasFlag(x))
                .Select(x => ConstantsAndExtensions.RecordLevelsNames[x])
                .Aggregate((x, y) => x + ", " + y);

            // Uses DateTimeFormat when it is not blank, otherwise the logger's default format; the
            // sender segment is left out entirely when SenderId is blank.
            var outputRecord = new StringBuilder(
                $"{(string.IsNullOrWhiteSpace(options.DateTimeFormat) ? record.DateTime.ToLoggerDefaultFormat() : record.DateTime.ToString(options.DateTimeFormat))} - " + 
                $"{(string.IsNullOrWhiteSpace(record.SenderId) ? null : record.SenderId + " - ")}"      +
                $"{(string.IsNullOrWhiteSpace(levels)? ConstantsAndExtensions.RecordLevelsNames[RecordLevels.NotDefined] : levels)}: " + 
                $"{record.Message}");
            // Extra key/value data is added only when there is at least one entry and a display
            // type other than NotDefined is set.
            if (record.AdditionalInformation != null && record.AdditionalInformation.Any() &&
                options.AdditionalContentDisplay != ConsoleLogAdditionalContentDisplayTypes.NotDefined)
            {
                // Inline joins the pairs with "; " on the same line; Tabbed puts each pair on its
                // own line, indented by two tabs.
                outputRecord.Append(options.AdditionalContentDisplay switch
                {
                    ConsoleLogAdditionalContentDisplayTypes.Inline =>
                        $"AdditionalInformation: " +
                        $"{record.AdditionalInformation.Select(x => $"{x.Key} = {x.Value}").Aggregate((x, y) => x + "; " + y)}. ",
                    ConsoleLogAdditionalContentDisplayTypes.Tabbed =>
                        $"{Environment.NewLine}\tAdditionalInformation:{Environment.NewLine}" +
                        $"{record.AdditionalInformation.Select(x => $"{x.Key} = {x.Value}").Aggregate((x, y) => x + Environment.NewLine + "\t\t" + y)}.",
                    _ => null
                });
            }
            if (record.InternalException != null)
            {
                outputRecord.Append(
                    record.InternalException.GetExceptionString(options.InternalExceptionsDisplay));
            }
            
            lock (ConsoleLock)
            {
                if (options.ColorizeConsoleOutput)
                {
                    // The first match wins: errors are dark red, then warnings dark yellow, then
                    // operations gray, and anything else dark gray.
                    Console.ForegroundColor = record.Level.HasFlag(RecordLevels.ErrorsAndFailures)
                        ? ConsoleColor.DarkRed
                        : record.Level.HasFlag(RecordLevels.Warnings)
                            ? ConsoleColor.DarkYellow
                            : record.Level.HasFlag(RecordLevels.Operations)
                                ? ConsoleColor.Gray
                                : ConsoleColor.DarkGray;
                }
                Console.WriteLine(outputRecord.ToString());
                if (options.ColorizeConsoleOutput)
                {
                    // The colour is reset to Gray, not to whatever colour the console had before.
                    Console.ForegroundColor = ConsoleColor.Gray;
                }
            }
        }
        catch (Exception ex)
        {
            // This error path runs outside ConsoleLock.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("ГЛОБАЛЬНАЯ ОШИБКА ЗАПИСИ В КОНСОЛЬ:" + ex.Message);
            Console.ForegroundColor = ConsoleColor.Gray;
        }
    }
}
