namespace QuabeNix.AllaLia.Protocol;

/// <summary>The cloud (external) connection to the inventory server.</summary>
internal interface IExternalClient : IAgentClient
{
}
