using QuabeNix.Agent;

namespace QuabeNix;

public sealed class BundledMessageExtended
{
    public AgentStatus? StatusFromQueue { get; set; }
}
