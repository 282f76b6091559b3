namespace QuabeNix.Diagnostics;

public static class Log
{
    public static ILog Current { get; }
}
