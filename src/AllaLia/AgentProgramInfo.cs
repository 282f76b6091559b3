/*
 * Agent program info that needs no license and records the latest instance as Root.
 */
namespace QuabeNix.AllaLia
{
	public class AgentProgramInfo : InventoryProgramInfo
	{
		protected AgentProgramInfo()
		{
			Root = this;
		}

		protected override bool _licenseRequired => false;

		public static IInventoryProgramInfo Root { get; private set; }
	}
}
