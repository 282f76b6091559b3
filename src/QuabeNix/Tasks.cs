using System;
using System.Threading.Tasks;

namespace QuabeNix;

public static class Tasks
{
    public static void FireAndForget(this Task task) => throw new NotSupportedException();
    public static Task Run(Action action, bool flowContext) => throw new NotSupportedException();
}
