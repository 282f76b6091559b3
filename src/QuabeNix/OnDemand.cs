using System;

namespace QuabeNix;

/// <summary>A value made by its factory on first use and kept until Reset or RefreshWith.</summary>
public sealed class OnDemand<T>
{
    private readonly Func<T> _factory;
    private readonly object _lock = new();
    private Tuple<T> _value;

    public OnDemand(Func<T> factory)
    {
        _factory = factory;
    }

    public T Value
    {
        get
        {
            var current = _value;
            if (current != null)
                return current.Item1;
            // The factory runs outside the lock: it may resolve other values on other threads.
            var created = new Tuple<T>(_factory());
            lock (_lock)
                return (_value ??= created).Item1;
        }
    }

    public void RefreshWith(T value)
    {
        lock (_lock)
            _value = new Tuple<T>(value);
    }

    public void Reset()
    {
        lock (_lock)
            _value = null;
    }

    public static implicit operator T(OnDemand<T> value) => value.Value;
}
