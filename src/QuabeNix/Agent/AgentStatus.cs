namespace QuabeNix.Agent;

/// <summary>
/// Members number from zero in this order; reordering changes their integer values.
/// </summary>
public enum AgentStatus
{
    Cloud,
    External,
    Internal,
    Running,
}
