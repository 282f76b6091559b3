using System;

namespace QuabeNix;

public sealed class OnDemand<T>
{
    public OnDemand(Func<T> factory) { }
    public T Value { get; }
    public void RefreshWith(T value) => throw new NotSupportedException();
    public void Reset() => throw new NotSupportedException();
    public static implicit operator T(OnDemand<T> value) => throw new NotSupportedException();
}
