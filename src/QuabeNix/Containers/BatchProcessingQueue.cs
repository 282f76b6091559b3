using System;
using System.Collections.Generic;
using System.Threading;
using QuabeNix.Diagnostics;

namespace QuabeNix.Containers;

/// <summary>
/// Enqueue never blocks; one background worker at a time takes everything queued so far and passes
/// it to process as one batch, so batches run strictly one after another.
/// </summary>
public sealed class BatchProcessingQueue<T>
{
    readonly Action<IReadOnlyList<T>> Process;
    readonly List<T> Items = new();
    bool _working;

    public BatchProcessingQueue(Action<IReadOnlyList<T>> process)
    {
        Process = process;
    }

    public void Enqueue(T item)
    {
        lock (Items)
        {
            Items.Add(item);
            if (_working)
                return;
            _working = true;
        }
        new Thread(Work) { IsBackground = true, Name = nameof(BatchProcessingQueue<T>) }.Start();
    }

    void Work()
    {
        while (true)
        {
            T[] batch;
            lock (Items)
            {
                if (Items.Count == 0)
                {
                    _working = false;
                    return;
                }
                batch = Items.ToArray();
                Items.Clear();
            }
            try
            {
                Process(batch);
            }
            catch (Exception e)
            {
                Log.Current.Error(e);
            }
        }
    }
}
