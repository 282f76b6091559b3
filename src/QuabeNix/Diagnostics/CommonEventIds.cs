namespace QuabeNix.Diagnostics;

public static class CommonEventIds
{
    public static class Debug
    {
        /// <summary>
        /// Changing the number changes the id every logged event carries.
        /// </summary>
        public static EventId DeployRunnerFiles { get; } = new EventId(18244);
    }
}
