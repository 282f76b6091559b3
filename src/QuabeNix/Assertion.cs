using System;

namespace QuabeNix;

public static class Assertion
{
    public static T NotNull<T>(T value) where T : class => throw new NotSupportedException();
}
