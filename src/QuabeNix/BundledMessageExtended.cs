using System;
using QuabeNix.Agent;

namespace QuabeNix;

/// <summary>Per-bundle data the agent adds on its side.</summary>
[Serializable]
public sealed class BundledMessageExtended
{
    /// <summary>The channel the bundle arrived through (Cloud, Running); null for a bundle the agent made itself.</summary>
    public AgentStatus? StatusFromQueue { get; set; }
}
