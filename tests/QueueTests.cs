/*
 * Checks the task manager's queue using executors it loads from copies of this assembly in a
 * temporary folder. BusyExecutor counts in a shared int array how many of its tasks overlap, so
 * the tests can compare the peak with each task name's limit. Other tests check that NewTask
 * blocks while the queue is full and that an executor's exception reaches standard error.
 */
using System.Diagnostics;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Queue;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManagerInterfaces;
using Xunit;

namespace SimLogger.Tests;

/// <summary>
/// Executor of the queue's tests, loaded from a copy of this assembly. Its input counts the tasks
/// running now [0], the most that ran at once [1] and the finished ones [2].
/// </summary>
public class BusyExecutor : IExecutor
{
    public async Task<ExecutionResult> ExecuteAsync(object input)
    {
        var counters = (int[])input;
        // Increment returns the new count, which includes this task, so the peak taken next counts
        // it too.
        var running = Interlocked.Increment(ref counters[0]);
        InterlockedMax(ref counters[1], running);
        // The delay keeps each task running long enough for others to overlap with it.
        await Task.Delay(100);
        Interlocked.Decrement(ref counters[0]);
        Interlocked.Increment(ref counters[2]);
        return new ExecutionResult { Success = true };
    }

    private static void InterlockedMax(ref int target, int value)
    {
        int current;
        // Stops once target is at least value or the swap succeeds. For example, with target 1 and
        // value 2, CompareExchange stores 2 and returns 1, which equals current, so the loop ends.
        // If another thread changed target in between, current is read again.
        while ((current = target) < value && Interlocked.CompareExchange(ref target, value, current) != current)
        {
        }
    }

    public Dictionary<string, string> GetStatus() => new();
}

/// <summary>
/// A second executor type gives the task name OtherBusy its own file, with no entry in the limits.
/// </summary>
public class OtherBusyExecutor : BusyExecutor
{
}

public class QueueTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("simlogger-queue-").FullName;

    public void Dispose()
    {
        Directory.Delete(_directory, true);
    }

    private TaskManager NewTaskManager(int queueLengthLimit, Dictionary<string, int> tasksLimits)
    {
        foreach (var name in new[] { "BusyExecutor.dll", "OtherBusyExecutor.dll" })
        {
            // The same assembly is copied under both names, so each task name has a file to load.
            File.Copy(typeof(BusyExecutor).Assembly.Location, Path.Combine(_directory, name));
        }

        return new TaskManager(new TaskManagerSettings { QueueLengthLimit = queueLengthLimit, TasksLimits = tasksLimits, ExternalExecutorsDirectory = _directory });
    }

    [Fact]
    public void Tasks_RunUpToTheirNamesLimitAtOnce_OneWithoutLimit()
    {
        var taskManager = NewTaskManager(100, new() { ["Busy"] = 2 });
        var limited = new int[3];
        var unlimited = new int[3];

        for (var i = 0; i < 6; i++)
        {
            taskManager.NewTask("Busy", limited);
            taskManager.NewTask("OtherBusy", unlimited);
        }

        TestHelpers.WaitFor(() => limited[2] == 6 && unlimited[2] == 6);
        Assert.Equal(2, limited[1]);
        // With no limit of its own, OtherBusy still never had two tasks running at once.
        Assert.Equal(1, unlimited[1]);
    }

    [Fact]
    public void NewTask_WaitsForRoomWhenQueueIsFull()
    {
        var taskManager = NewTaskManager(1, new());
        var counters = new int[3];
        // With a queue length of one, the third NewTask returns only when the second task starts,
        // about 100 ms in. The fourth returns when the third starts, about 200 ms in, so 150 ms
        // leaves slack.
        var stopwatch = Stopwatch.StartNew();

        for (var i = 0; i < 4; i++)
        {
            taskManager.NewTask("Busy", counters);
        }

        // One task runs and one waits; each further one waits for the one before it to start.
        Assert.InRange(stopwatch.ElapsedMilliseconds, 150, 5000);
        TestHelpers.WaitFor(() => counters[2] == 4);
    }

    [Fact]
    public void ExecutorException_IsReported()
    {
        TestHelpers.WithStandardError(errors =>
        {
            // A string cannot be cast to int[], so the executor throws InvalidCastException, and
            // the queue reports it with the task name.
            NewTaskManager(100, new()).NewTask("Busy", "not counters");

            TestHelpers.WaitFor(() => errors.ToString().Contains("InvalidCastException"));
            Assert.Contains("Задача Busy: ошибка исполнителя", errors.ToString());
        });
    }
}
