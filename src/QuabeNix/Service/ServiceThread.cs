using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Diagnostics;

namespace QuabeNix.Service;

/// <summary>A periodic worker of the service: calls Execute every Interval on its own thread until stopped.</summary>
public abstract class ServiceThread
{
    /// <summary>The factories that InventoryProgramInfo.Register hands on; Start creates a thread from each.</summary>
    internal static readonly List<Func<ServiceThread>> Factories = new();

    private static readonly List<ServiceThread> Started = new();

    private readonly TaskCompletionSource<bool> Finished = new();

    private readonly CancellationTokenSource Stopping = new();

    /// <summary>Set when a run is requested or the interval changes, so the loop looks again.</summary>
    private readonly AutoResetEvent Wake = new(false);

    private TimeSpan _interval;

    private volatile bool _runRequested;

    /// <param name="interval"><see cref="Timeout.InfiniteTimeSpan"/>: no periodic run until an interval is set.</param>
    protected ServiceThread(TimeSpan interval)
    {
        _interval = interval;
    }

    /// <summary>The started threads.</summary>
    public static IEnumerable<ServiceThread> AllThreads
    {
        get
        {
            lock (Started)
            {
                return Started.ToArray();
            }
        }
    }

    /// <summary>The period from the end of one run to the next; a change reschedules the next run from the last one.</summary>
    public TimeSpan Interval
    {
        get => _interval;
        set
        {
            _interval = value;
            Wake.Set();
        }
    }

    protected CancellationToken StoppingToken => Stopping.Token;

    protected abstract void Execute();

    /// <summary>Requests a run as soon as possible; before the thread is started it only flags the request.</summary>
    protected void RunImmediately()
    {
        _runRequested = true;
        Wake.Set();
    }

    /// <summary>Creates a thread from each registered factory and starts it; a thread started already stays as it is.</summary>
    public static void Start()
    {
        Func<ServiceThread>[] factories;
        lock (Factories)
        {
            factories = Factories.ToArray();
        }

        foreach (var factory in factories)
        {
            var serviceThread = factory();
            lock (Started)
            {
                if (Started.Contains(serviceThread))
                {
                    continue;
                }

                Started.Add(serviceThread);
            }

            new Thread(serviceThread.Loop) { IsBackground = true, Name = serviceThread.GetType().Name }.Start();
        }
    }

    /// <summary>Cancels every started thread; completes when each has finished its current run.</summary>
    public static Task StopAllAsync()
    {
        ServiceThread[] threads;
        lock (Started)
        {
            threads = Started.ToArray();
        }

        foreach (var serviceThread in threads)
        {
            serviceThread.Stopping.Cancel();
        }

        return Task.WhenAll(threads.Select(serviceThread => serviceThread.Finished.Task));
    }

    private void Loop()
    {
        var lastRun = DateTime.UtcNow;
        var handles = new[] { Wake, StoppingToken.WaitHandle };
        while (!StoppingToken.IsCancellationRequested)
        {
            if (!_runRequested)
            {
                var interval = Interval;
                var wait = interval == Timeout.InfiniteTimeSpan ? Timeout.InfiniteTimeSpan : lastRun + interval - DateTime.UtcNow;
                if (wait > TimeSpan.Zero || wait == Timeout.InfiniteTimeSpan)
                {
                    WaitHandle.WaitAny(handles, wait > TimeSpan.FromMilliseconds(int.MaxValue) ? TimeSpan.FromMilliseconds(int.MaxValue) : wait);
                    continue;
                }
            }

            _runRequested = false;
            try
            {
                Execute();
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex);
            }

            // The interval counts from the end of a run, so the next run starts at least Interval after
            // this one began (the heartbeat tells a periodic run from an early one by that).
            lastRun = DateTime.UtcNow;
        }

        Finished.TrySetResult(true);
    }
}
