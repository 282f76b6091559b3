using System;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Diagnostics;

namespace QuabeNix;

public static class Tasks
{
    /// <summary>Returns at once; a fault of the task is observed and logged.</summary>
    public static void FireAndForget(this Task task) =>
        task.ContinueWith(faulted => Log.Current.Warning(faulted.Exception), TaskContinuationOptions.OnlyOnFaulted);

    /// <summary>Runs the action on the thread pool; without <paramref name="flowContext"/> the caller's execution context stays behind.</summary>
    public static Task Run(Action action, bool flowContext)
    {
        if (flowContext)
        {
            return Task.Run(action);
        }

        using (ExecutionContext.SuppressFlow())
        {
            return Task.Run(action);
        }
    }
}
