/*
 * Runs named tasks in the background with a cap on how many run at once for each name. NewTask
 * adds a task to a bounded waiting list under _lock. The Dispatch thread, started by the
 * constructor, picks the first waiting task whose name is under its limit, counts it as running
 * and starts RunAsync on the thread pool. RunAsync finds the executor by name, reports missing
 * executors, failed results and exceptions, then decrements the count. Every wait is Monitor.Wait
 * on _lock, which releases the lock, and every PulseAll wakes both the producers and the
 * dispatcher.
 */
using Jallevel.Norvedex.CustomGroup.StandardSolutions.ObjectsFactory;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Logging;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManagerInterfaces;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Queue;

/// <summary>
/// Queue of tasks run in the background by the executor <c>&lt;task name&gt;Executor</c>.
/// </summary>
public class TaskManager
{
    private readonly TaskManagerSettings _settings;
    private readonly Factory<IExecutor> _executorsFactory;
    private readonly LinkedList<(string Name, object Input)> _waitingTasks = new();
    private readonly Dictionary<string, int> _runningTasksCounts = new();
    private readonly object _lock = new();

    public TaskManager(TaskManagerSettings settings)
    {
        _settings = settings;
        _executorsFactory = new Factory<IExecutor>(settings.ExternalExecutorsDirectory);
        new Thread(Dispatch) { IsBackground = true, Name = nameof(TaskManager) }.Start();
    }

    /// <summary>
    /// Queues the task and returns; while <see cref="TaskManagerSettings.QueueLengthLimit"/> tasks
    /// are waiting, it first waits for room.
    /// </summary>
    public void NewTask(string name, object input)
    {
        lock (_lock)
        {
            // This is a loop, not a single check, because PulseAll wakes every blocked producer
            // and another one may fill the freed slot first. With the default limit of 100, the
            // 101st caller blocks until Dispatch removes a task.
            while (_waitingTasks.Count >= _settings.QueueLengthLimit)
            {
                Monitor.Wait(_lock);
            }

            _waitingTasks.AddLast((name, input));
            // Wakes the dispatcher from its cooldown wait so the new task can start at once.
            Monitor.PulseAll(_lock);
        }
    }

    private void Dispatch()
    {
        lock (_lock)
        {
            while (true)
            {
                // The first waiting task whose name is under its limit; tasks of one name start in
                // the order they came.
                var node = _waitingTasks.First;
                // A name missing from TasksLimits gets limit 1. Example: with limits {A: 2}, A
                // running twice and the list [A, B], A is skipped and B is picked.
                while (node != null && RunningCount(node.Value.Name) >= _settings.TasksLimits.GetValueOrDefault(node.Value.Name, 1))
                {
                    node = node.Next;
                }

                if (node == null)
                {
                    // New tasks and finished ones wake the worker before the cooldown ends.
                    Monitor.Wait(_lock, _settings.QueueTimeCooldownMilliseconds);
                    continue;
                }

                var (name, input) = node.Value;
                _waitingTasks.Remove(node);
                // RunningCount gives 0 for an unseen name, so the first start stores 1.
                _runningTasksCounts[name] = RunningCount(name) + 1;
                // Removing a task frees a slot, which wakes producers blocked in NewTask.
                Monitor.PulseAll(_lock);
                // The task is not awaited, so the executor runs outside the lock while the loop
                // goes on. RunAsync catches its own exceptions.
                Task.Run(() => RunAsync(name, input));
            }
        }
    }

    private int RunningCount(string name)
    {
        return _runningTasksCounts.GetValueOrDefault(name);
    }

    private async Task RunAsync(string name, object input)
    {
        try
        {
            // GetObject returns null when neither the DLL in ExternalExecutorsDirectory nor this
            // library has a matching type.
            var executor = _executorsFactory.GetObject(name + "Executor", name + "Executor.dll");
            if (executor == null)
            {
                Report($"Задача {name}: не найден исполнитель {name}Executor.");
                return;
            }

            var result = await executor.ExecuteAsync(input);
            if (!result.Success)
            {
                Report($"Задача {name} не выполнена: {result.Message} Состояние исполнителя: "
                    + string.Join("; ", executor.GetStatus().Select(x => x.Key + " = " + x.Value)));
            }
        }
        catch (Exception exception)
        {
            Report($"Задача {name}: ошибка исполнителя. {exception}");
        }
        finally
        {
            // The finally block runs on every path, including a missing executor, so the count
            // Dispatch raised is always lowered. The pulse lets waiting tasks of this name start.
            lock (_lock)
            {
                _runningTasksCounts[name]--;
                Monitor.PulseAll(_lock);
            }
        }
    }

    private void Report(string message)
    {
        // The level is an enum where Errors is greater than None, so only Errors reports.
        if (_settings.LoggingLevel >= LoggingLevels.Errors)
        {
            Console.Error.WriteLine(message);
        }
    }
}
