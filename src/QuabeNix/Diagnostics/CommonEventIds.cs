namespace QuabeNix.Diagnostics;

public static class CommonEventIds
{
    public static class Debug
    {
        public static EventId Axo18244 { get; } = new EventId(18244);
    }
}
