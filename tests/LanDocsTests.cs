using System.Text.Json;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger.Loggers.LanDocsTarget;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;
using LanDocs.Options.Enums;
using Xunit;

namespace SimLogger.Tests;

public class LanDocsTests
{
    // Each test has its own kind of object in the stand-in store.
    private readonly WriteToLanDocsOptions _lanDocs = new() { ServerObjectDefinition = { LandocsLogsObjectName = "Logs" + Guid.NewGuid().ToString("N") } };

    /// <summary>
    /// The options are serialised when this is called, so changes made earlier in a test are what
    /// the executor receives. Passing false leaves out ConnectionOptions to exercise the failure
    /// path.
    /// </summary>
    private Logger NewLogger(bool withConnectionOptions = true)
    {
        var parameters = new Dictionary<string, string> { ["ServerObjectDefinition"] = JsonSerializer.Serialize(_lanDocs.ServerObjectDefinition) };
        if (withConnectionOptions)
        {
            parameters["ConnectionOptions"] = JsonSerializer.Serialize(_lanDocs.ConnectionOptions);
        }

        return new Logger(new LoggerOptions
        {
            ConsoleLogOptions = { Enabled = false },
            OtherContainersOptions = new() { new OtherContainerOptions { Name = "LanDocs", Parameters = parameters } }
        });
    }

    [Theory]
    [InlineData(LanDocsConnectionType.SOAP)]
    [InlineData(LanDocsConnectionType.WebAPI)]
    public void LoggedRecord_IsCreatedInLanDocsAndReadBack(LanDocsConnectionType connectionType)
    {
        _lanDocs.ConnectionOptions.ConnectionType = connectionType;
        _lanDocs.ConnectionOptions.SOAPConnectionOptions.ServerAddress = "soap.lan";
        _lanDocs.ConnectionOptions.WebAPIConnectionOptions.ServerAddress = "api.lan";
        var logger = NewLogger();

        logger.LogWarning("Slow answer", "Gateway", additionalInformation: new() { ["ms"] = "900" });

        // Writing is done by the queue in the background, so the test waits for the record before
        // checking it.
        var record = Assert.Single(TestHelpers.WaitForRecords(logger, 1));
        Assert.Equal((RecordContainers.OtherContainer, RecordLevels.Warning, "Gateway", "Slow answer"), (record.Container, record.Level, record.SenderId, record.Message));
        Assert.Equal(new Dictionary<string, string> { ["ms"] = "900" }, record.AdditionalInformation);
    }

    [Fact]
    public void ReadLogs_FiltersByLevelsSenderAndDates()
    {
        _lanDocs.ConnectionOptions.SOAPConnectionOptions.ServerAddress = "soap.lan";
        _lanDocs.ServerObjectDefinition.DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        // The start is set one second early, so all three records fall after it. From = started
        // gives all three; To = started gives none.
        var started = DateTime.Now.AddSeconds(-1);
        var logger = NewLogger();
        logger.LogInfo("info", "Web.Front");
        logger.LogError("error", "Web.Back");
        logger.LogWarning("warning", "Db");
        TestHelpers.WaitForRecords(logger, 3);

        // Sorting makes the assertions independent of the order records are read back.
        string[] Read(OutputRecordFilter filter) => logger.ReadLogs(filter)!.Select(x => x.Message!).Order().ToArray();

        Assert.Equal(new[] { "error" }, Read(new OutputRecordFilter { Levels = RecordLevels.Error }));
        Assert.Equal(new[] { "error", "warning" }, Read(new OutputRecordFilter { Levels = RecordLevels.Error | RecordLevels.Warning }));
        // "Web." picks Web.Front and Web.Back but not Db.
        Assert.Equal(new[] { "error", "info" }, Read(new OutputRecordFilter { SenderIdContains = "Web." }));
        Assert.Equal(new[] { "error", "info", "warning" }, Read(new OutputRecordFilter { FromDateTime = started }));
        Assert.Empty(Read(new OutputRecordFilter { ToDateTime = started }));
    }

    [Theory]
    [InlineData(false, LanDocsConnectionType.SOAP, "ConnectionOptions не переданы")]
    [InlineData(true, (LanDocsConnectionType)99, "Ошибка записи лога в LanDocs")]
    public void BadConnectionSettings_GiveFailedResultAndWriteNothing(bool withConnectionOptions, LanDocsConnectionType connectionType, string expectedReport)
    {
        _lanDocs.ConnectionOptions.ConnectionType = connectionType;
        _lanDocs.ConnectionOptions.SOAPConnectionOptions.ServerAddress = "soap.lan";
        // TaskManager reports a false Success on standard error, with the result's message, under
        // the task name WriteLogToLanDocs.
        TestHelpers.WithStandardError(errors =>
        {
            NewLogger(withConnectionOptions).LogError("lost");

            TestHelpers.WaitFor(() => errors.ToString().Contains("WriteLogToLanDocs не выполнена"));
            Assert.Contains(expectedReport, errors.ToString());
        });

        _lanDocs.ConnectionOptions.ConnectionType = LanDocsConnectionType.SOAP;
        // A fresh logger with a valid type reads the same kind and finds nothing, showing the
        // failed write stored nothing.
        Assert.Empty(NewLogger().ReadLogs(new OutputRecordFilter())!);
    }
}
