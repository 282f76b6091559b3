using System;
using System.Threading;
using QuabeNix.Diagnostics;

namespace QuabeNix.Threading;

/// <summary>Runs an action every interval on a worker thread between Start and Stop; runs never overlap.</summary>
public sealed class RecurringTrigger
{
    private readonly Action Action;

    private readonly TimeSpan Interval;

    private readonly object Lock = new();

    private readonly Timer Timer;

    private bool _started;

    public RecurringTrigger(Action action, TimeSpan interval)
    {
        Action = action;
        Interval = interval;
        Timer = new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>The first run comes one interval later; a no-op when started already.</summary>
    public void Start()
    {
        lock (Lock)
        {
            if (!_started)
            {
                _started = true;
                Timer.Change(Interval, Timeout.InfiniteTimeSpan);
            }
        }
    }

    /// <summary>Idempotent, and callable from inside the action.</summary>
    public void Stop()
    {
        lock (Lock)
        {
            _started = false;
            Timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    private void Tick()
    {
        try
        {
            Action();
        }
        catch (Exception ex)
        {
            Log.Current.Warning(ex);
        }

        lock (Lock)
        {
            if (_started)
            {
                Timer.Change(Interval, Timeout.InfiniteTimeSpan);
            }
        }
    }
}
