using System;
using System.Collections.Generic;

namespace QuabeNix.Containers;

public sealed class BatchProcessingQueue<T>
{
    public BatchProcessingQueue(Action<IReadOnlyList<T>> process) { }
    public void Enqueue(T item) => throw new NotSupportedException();
}
