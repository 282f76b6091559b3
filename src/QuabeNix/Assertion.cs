using System;

namespace QuabeNix;

public static class Assertion
{
    /// <summary>Returns the value; throws when it is null.</summary>
    public static T NotNull<T>(T value) where T : class =>
        value ?? throw new InvalidOperationException($"A value of type {typeof(T).Name} was expected, not null.");
}
