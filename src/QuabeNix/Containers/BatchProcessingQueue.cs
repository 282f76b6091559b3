using System;
using System.Collections.Generic;
using QuabeNix.Diagnostics;
using QuabeNix.Threading;

namespace QuabeNix.Containers;

/// <summary>Enqueue never blocks; one worker hands everything queued so far to the callback as one batch, batch after batch.</summary>
public sealed class BatchProcessingQueue<T>
{
    private readonly List<T> Items = new();

    private readonly Action<IReadOnlyList<T>> Process;

    private readonly DelayedTrigger Trigger;

    public BatchProcessingQueue(Action<IReadOnlyList<T>> process)
    {
        Process = process;
        Trigger = new DelayedTrigger(ProcessAll, TimeSpan.Zero);
    }

    public void Enqueue(T item)
    {
        lock (Items)
        {
            Items.Add(item);
        }

        Trigger.Start();
    }

    private void ProcessAll()
    {
        while (true)
        {
            T[] batch;
            lock (Items)
            {
                batch = Items.ToArray();
                Items.Clear();
            }

            if (batch.Length == 0)
            {
                return;
            }

            try
            {
                Process(batch);
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex);
            }
        }
    }
}
