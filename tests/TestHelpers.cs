using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLogger;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.SimLoggerInterfaces.Records;
using Xunit;

namespace SimLogger.Tests;

internal static class TestHelpers
{
    internal static void WaitFor(Func<bool> condition, int seconds = 10)
    {
        var started = DateTime.Now;
        while (!condition())
        {
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(seconds), "Timed out.");
            Thread.Sleep(20);
        }
    }

    /// <summary> Waits until the logger reads back at least this many records, and returns them. </summary>
    internal static OutputRecord[] WaitForRecords(Logger logger, int count)
    {
        OutputRecord[] records = Array.Empty<OutputRecord>();
        WaitFor(() => (records = logger.ReadLogs(new OutputRecordFilter())!).Length >= count);
        return records;
    }

    /// <summary> Runs the action with standard error, where the queue reports, going to a writer. </summary>
    internal static void WithStandardError(Action<StringWriter> action)
    {
        var errors = new StringWriter();
        var previous = Console.Error;
        Console.SetError(errors);
        try
        {
            action(errors);
        }
        finally
        {
            Console.SetError(previous);
        }
    }
}
