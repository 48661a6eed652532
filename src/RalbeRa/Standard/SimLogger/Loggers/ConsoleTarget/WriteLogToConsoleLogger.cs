/*
 * Formats one log record as a console line of date, optional sender, level names and message,
 * optionally followed by key/value pairs and exception text, then writes it in a level colour.
 * Records whose level shares no flag with the shown levels are dropped. A failure while formatting
 * or writing is printed as one error line instead of being thrown.
 */
using System.Text;
using RalbeRa.Standard.SimLoggerInterfaces.Records;
using RalbeRa.Standard.SimLoggerInterfaces.Settings;
using static RalbeRa.Standard.SimLoggerInterfaces.ConstantsAndExtensions;

namespace RalbeRa.Standard.SimLogger.Loggers.ConsoleTarget;

internal class WriteLogToConsoleLogger
{
    // The console colour is shared by every thread, so setting it, writing and resetting it
    // happen under one lock.
    private static readonly object ConsoleLock = new();

    public void WriteLog(InputRecord record, ConsoleLogOptions options)
    {
        // Computed before the try so the catch block also knows whether it may change the colour;
        // colour is never touched while any standard stream is redirected.
        bool anyStreamRedirected = Console.IsErrorRedirected || Console.IsInputRedirected || Console.IsOutputRedirected;
        if (record == null || options == null || (options.ShowLevels & record.Level) == RecordLevels.None)
            return;
        try
        {
            // Joins the display names of every defined flag set in the level, except None, in enum
            // order with ", ", so a two-flag level gives "NameA, NameB". Aggregate has no seed, so
            // a level with no named flag throws and the catch prints the error line.
            var levelOfLogString =
                ((RecordLevels[])Enum.GetValues(typeof(RecordLevels)))
                .Where(x => x != RecordLevels.None && record.Level.HasFlag(x))
                .Select(x => RecordLevelsNames[x])
                .Aggregate((x, y) => x + ", " + y);

            // A blank format uses the logger's default date format. A blank sender adds null,
            // which concatenates as nothing, giving "date - level: message" instead of "date -
            // sender - level: message".
            StringBuilder resultString = new StringBuilder(
                (string.IsNullOrWhiteSpace(options.DateTimeFormat) ?
                    record.DateTime.ToLoggerDefaultFormat() :
                    record.DateTime.ToString(options.DateTimeFormat)) + " - " +
                (string.IsNullOrWhiteSpace(record.SenderId) ? null : record.SenderId + " - ") +
                (string.IsNullOrWhiteSpace(levelOfLogString) ?
                    RecordLevelsNames[RecordLevels.None] :
                    levelOfLogString) +
                ": " + record.Message);

            // Pairs render as "key = value". In one-line mode they are joined with "; " after the
            // message. In multi-line mode the first pair starts a fresh line and each later pair
            // starts a line indented by two tabs.
            if (record.AdditionalInformation != null
                && record.AdditionalInformation.Any()
                && options.AdditionalContentDisplay != ConsoleLogAdditionalContentDisplayTypes.None)
                resultString.Append(
                    options.AdditionalContentDisplay switch
                    {
                        ConsoleLogAdditionalContentDisplayTypes.InOneLine =>
                            "AdditionalInformation: " +
                            record.AdditionalInformation.Select(x => x.Key + " = " + x.Value)
                            .Aggregate((x, y) => x + "; " + y) + ". ",
                        ConsoleLogAdditionalContentDisplayTypes.InMultiLines =>
                            Environment.NewLine +
                            "\tAdditionalInformation:" + Environment.NewLine +
                            record.AdditionalInformation.Select(x => x.Key + " = " + x.Value)
                                .Aggregate((x, y) => x + Environment.NewLine + '\t' + '\t' + y) + ".",
                        _ => null
                    });

            if (record.InternalException != null)
                resultString.Append(record.InternalException.GetExceptionString(options.InternalExceptionsDisplay));

            lock (ConsoleLock)
            {
                // The most severe flag picks the colour: Error, then Warning, then Info, otherwise
                // dark grey; grey is restored after the write.
                if (options.ColorizeConsoleOutput && !anyStreamRedirected)
                    Console.ForegroundColor =
                        record.Level.HasFlag(RecordLevels.Error) ? ConsoleColor.DarkRed :
                        record.Level.HasFlag(RecordLevels.Warning) ? ConsoleColor.DarkYellow :
                        record.Level.HasFlag(RecordLevels.Info) ? ConsoleColor.Gray :
                        ConsoleColor.DarkGray;

                Console.WriteLine(resultString.ToString());

                if (options.ColorizeConsoleOutput && !anyStreamRedirected)
                    Console.ForegroundColor = ConsoleColor.Gray;
            }
        }
        catch (Exception e)
        {
            if (!anyStreamRedirected)
                Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("ГЛОБАЛЬНАЯ ОШИБКА ЗАПИСИ В КОНСОЛЬ:" + e.Message);
            if (!anyStreamRedirected)
                Console.ForegroundColor = ConsoleColor.Gray;
        }
    }
}
