namespace QuabeNix.Threading.Tasks;

/// <summary>Holds the namespace that the agent's files import; nothing in it is called.</summary>
internal static class NamespaceMarker
{
}
