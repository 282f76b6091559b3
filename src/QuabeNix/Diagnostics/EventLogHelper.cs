using System;

namespace QuabeNix.Diagnostics;

public static class EventLogHelper
{
    public static bool TryGetLocalBootUpTimeFromEventLog(out DateTime bootTime) => throw new NotSupportedException();
}
