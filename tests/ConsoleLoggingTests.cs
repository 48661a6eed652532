/*
 * Checks console output by swapping Console.Out for a StringWriter while one logger logs, then
 * matching the text. Parallel runs are off for the assembly because Console.Out and standard error
 * belong to the whole process.
 */
using System.Text.RegularExpressions;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimLogger.Tests;

public class ConsoleLoggingTests
{
    /// <summary>
    /// The logger is built inside the redirect, so anything it prints on creation is captured. The
    /// finally block restores Console.Out even when logging throws, so later tests don't write into
    /// this writer.
    /// </summary>
    private static string Capture(LoggerOptions options, Action<Logger> log)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            log(new Logger(options));
        }
        finally
        {
            Console.SetOut(previous);
        }

        return output.ToString();
    }

    [Fact]
    public void LogInfo_PrintsOneLineAtOnce()
    {
        var output = Capture(new LoggerOptions(), logger => logger.LogInfo("Started", "Service", additionalInformation: new() { ["port"] = "80" }));

        // The regex is anchored, so it fails if there is more than one line. The message is
        // followed directly by the additional information, with no separator.
        Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} - Service - INFO: StartedAdditionalInformation: port = 80\. \r?\n$"), output);
    }

    [Fact]
    public void Log_TakesDateFormatDefaultSenderAndAllLevelNames()
    {
        var options = new LoggerOptions { DefaultSenderId = "Default", ConsoleLogOptions = { DateTimeFormat = "'day' dd" } };

        // No SenderId is given, so DefaultSenderId is used. The quoted 'day' in the format stays
        // literal. A record with two level flags prints both names, joined by ", ".
        var output = Capture(options, logger => logger.Log(new InputRecord { Message = "Both", Level = RecordLevels.Warning | RecordLevels.Error }));

        Assert.Equal($"day {DateTime.Now:dd} - Default - WARNING, ERROR: Both", output.TrimEnd());
    }

    [Fact]
    public void Log_SkipsLevelsOutsideRecordLevelsToLogOrShowLevelsAndEmptyContainers()
    {
        // The debug record is dropped by RecordLevelsToLog even though ShowLevels includes Debug.
        // The warning is logged but not shown. Containers set to 0 selects no container. Only the
        // last error prints.
        var options = new LoggerOptions { RecordLevelsToLog = RecordLevels.All & ~RecordLevels.Debug, ConsoleLogOptions = { ShowLevels = RecordLevels.Error | RecordLevels.Debug } };

        var output = Capture(options, logger =>
        {
            logger.LogDebug("not logged");
            logger.LogWarning("not shown");
            logger.LogError("no container", containers: 0);
            logger.LogError("shown");
        });

        Assert.EndsWith(" - ERROR: shown", output.TrimEnd());
        Assert.Single(output.TrimEnd().Split('\n'));
    }

    [Theory]
    [InlineData(ConsoleLogAdditionalContentDisplayTypes.Disabled, "INFO: m\n")]
    [InlineData(ConsoleLogAdditionalContentDisplayTypes.EnabledInOneLine, "INFO: mAdditionalInformation: a = 1; b = 2. \n")]
    [InlineData(ConsoleLogAdditionalContentDisplayTypes.EnabledInSeparateLine, "INFO: m\n\tAdditionalInformation:\na = 1\n\t\tb = 2.\n")]
    public void Log_ShowsAdditionalInformationAsSet(ConsoleLogAdditionalContentDisplayTypes display, string expectedEnd)
    {
        var options = new LoggerOptions { ConsoleLogOptions = { AdditionalContentDisplay = display } };

        var output = Capture(options, logger => logger.LogInfo("m", additionalInformation: new() { ["a"] = "1", ["b"] = "2" }));

        // CRLF is normalised so the expected endings hold on either line ending.
        Assert.EndsWith(expectedEnd, output.Replace("\r\n", "\n"));
    }

    [Theory]
    [InlineData(ExceptionsDisplayTypes.InternalName, "ERROR: failedInternalException\n")]
    [InlineData(ExceptionsDisplayTypes.OnlyMessage, "ERROR: failedouter\n")]
    [InlineData(ExceptionsDisplayTypes.MessageAndParent, "ERROR: failedОшибки: outer -> Ошибки: inner\n")]
    [InlineData(ExceptionsDisplayTypes.Detail, "ERROR: failedSystem.Exception: outer\n ---> System.Exception: inner\n   --- End of inner exception stack trace ---\n")]
    public void LogError_ShowsExceptionAsSet(ExceptionsDisplayTypes display, string expectedEnd)
    {
        var options = new LoggerOptions { ConsoleLogOptions = { InternalExceptionsDisplay = display } };

        // An inner exception is added so the expectations show which modes include its message.
        var output = Capture(options, logger => logger.LogError("failed", internalException: new Exception("outer", new Exception("inner"))));

        Assert.EndsWith(expectedEnd, output.Replace("\r\n", "\n"));
    }
}
