/*
 * Program info for the agent: each constructed instance records itself in the static Root, and no
 * license is required.
 */
using QuabeNix.Diagnostics;

namespace QuabeNix.ZALVOTOInventory
{
	public class AgentProgramInfo : InventoryProgramInfo
	{
		protected AgentProgramInfo()
		{
			Root = this;
		}

		public static IInventoryProgramInfo Root { get; private set; }

		protected override bool _licenseRequired => false;
	}
}
