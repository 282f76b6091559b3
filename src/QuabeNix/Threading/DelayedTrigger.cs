using System;
using System.Threading;
using QuabeNix.Diagnostics;

namespace QuabeNix.Threading;

/// <summary>
/// Runs an action once on a worker thread a delay after Start. Starts before the run coalesce into it;
/// a Start during the run schedules exactly one more run after it.
/// </summary>
public sealed class DelayedTrigger
{
    private static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds(100);

    private readonly Action Action;

    private readonly TimeSpan Delay;

    private readonly object Lock = new();

    /// <summary>A run is asked for and has not begun.</summary>
    private bool _pending;

    /// <summary>The worker thread is alive (waiting or running).</summary>
    private bool _working;

    public DelayedTrigger(Action action) : this(action, DefaultDelay)
    {
    }

    public DelayedTrigger(Action action, TimeSpan delay)
    {
        Action = action;
        Delay = delay;
    }

    public void Start()
    {
        lock (Lock)
        {
            if (_pending)
            {
                return;
            }

            _pending = true;
            if (_working)
            {
                // The worker looks at _pending once its current run is over.
                return;
            }

            _working = true;
        }

        new Thread(Work) { IsBackground = true, Name = nameof(DelayedTrigger) }.Start();
    }

    public static DelayedTrigger StartNew(Action action)
    {
        var trigger = new DelayedTrigger(action);
        trigger.Start();
        return trigger;
    }

    private void Work()
    {
        while (true)
        {
            Thread.Sleep(Delay);
            lock (Lock)
            {
                _pending = false;
            }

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
                if (!_pending)
                {
                    _working = false;
                    return;
                }
            }
        }
    }
}
