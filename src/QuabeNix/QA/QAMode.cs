using System;

namespace QuabeNix.QA;

public static class QAMode
{
    public static class Inventory
    {
        public static class Agent
        {
            public static string StatusOverride { get; set; }
        }
    }
    public static bool IsDebugSiteRunning(string name) => throw new NotSupportedException();
}
