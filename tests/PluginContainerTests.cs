/*
 * Checks that the logger hands records to an executor loaded from a plug-in folder and reads them
 * back through it. Each test gets its own temporary folder, which Dispose deletes. The first test
 * copies this assembly into that folder as WriteLogToPluginExecutor.dll, and the logger's "Plugin"
 * container uses that copy. The second test copies nothing and expects the queue to report the
 * missing executor on standard error.
 */
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManagerInterfaces;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Settings;
using Xunit;

namespace SimLogger.Tests;

/// <summary> The plug-in of the tests: this assembly, copied as WriteLogToPluginExecutor.dll. </summary>
public class WriteLogToPluginExecutor : IExecutor, ISimLoggerReader
{
    /// <summary>
    /// One list is shared by every call on one loaded copy of the type. The lock in both methods
    /// keeps adds from the executor and reads through the logger apart.
    /// </summary>
    internal static readonly List<OutputRecord> Records = new();

    public Task<ExecutionResult> ExecuteAsync(object input)
    {
        // The input must be ExecutionInputData carrying a record. Its fields are copied into an
        // OutputRecord marked with the container name Plugin.
        var record = ((ExecutionInputData)input).Record!;
        lock (Records)
        {
            Records.Add(new OutputRecord { DateTime = record.DateTime, Level = record.Level, SenderId = record.SenderId, Message = record.Message, OtherContainerName = "Plugin" });
        }

        return Task.FromResult(new ExecutionResult { Success = true });
    }

    public Dictionary<string, string> GetStatus() => new();

    public IEnumerable<OutputRecord> ReadLogs(OutputRecordFilter filter, params object[] inputs)
    {
        lock (Records)
        {
            // Keeps records whose level shares a bit with filter.Levels, so an Error filter
            // returns only errors. ToArray takes the copy while the lock is still held.
            return Records.Where(x => (x.Level & filter.Levels) != 0).ToArray();
        }
    }
}

public class PluginContainerTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("simlogger-plugins-").FullName;

    public void Dispose()
    {
        Directory.Delete(_directory, true);
    }

    private Logger NewLogger(string containerName)
    {
        return new Logger(new LoggerOptions
        {
            ConsoleLogOptions = { Enabled = false },
            OtherContainersDirectory = _directory,
            OtherContainersOptions = new() { new OtherContainerOptions { Name = containerName } }
        });
    }

    [Fact]
    public void PluginInFolder_WritesAndReadsRecords()
    {
        File.Copy(typeof(WriteLogToPluginExecutor).Assembly.Location, Path.Combine(_directory, "WriteLogToPluginExecutor.dll"));
        var logger = NewLogger("Plugin");

        logger.LogInfo("to plugin", "Sender");
        logger.LogError("error to plugin", "Sender");

        var records = TestHelpers.WaitForRecords(logger, 2);
        Assert.Equal(new[] { "to plugin", "error to plugin" }, records.Select(x => x.Message));
        // The Error filter reaches the plug-in's ReadLogs, whose bitmask test drops the
        // information record.
        Assert.Equal("error to plugin", Assert.Single(logger.ReadLogs(new OutputRecordFilter { Levels = RecordLevels.Error })!).Message);
        // The records went to the copy loaded from the folder, not to this assembly's own type.
        Assert.Empty(WriteLogToPluginExecutor.Records);
    }

    [Fact]
    public void ContainerWithoutExecutor_IsSkippedByReadAndReportedByQueue()
    {
        TestHelpers.WithStandardError(errors =>
        {
            var logger = NewLogger("Missing");

            logger.LogInfo("nowhere");

            TestHelpers.WaitFor(() => errors.ToString().Contains("не найден исполнитель WriteLogToMissingExecutor"));
            // Reading the container that has no executor gives an empty result instead of an
            // exception.
            Assert.Empty(logger.ReadLogs(new OutputRecordFilter { Container = RecordContainers.OtherContainer })!);
        });
    }
}
