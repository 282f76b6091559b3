using QuabeNix.Diagnostics;

namespace QuabeNix.ZALVOTOInventory.Diagnostics;

public static class InventoryEventIds
{
    public static class Agent
    {
        public static EventId Upgrading { get; } = new EventId(2001);
    }
}
