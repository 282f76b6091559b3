/*
 * Lists the agent's support items, seven in fixed order; as an iterator it creates fresh instances
 * on each enumeration, only as they are reached.
 */
using System.Collections.Generic;
using QuabeNix.SupportDatabase;

namespace QuabeNix.ZALVOTOInventory.SupportDatabase
{
	internal class SupportDatabaseApplicationProvider : ISupportDatabaseApplicationProvider
	{
		public IEnumerable<ISupportDatabaseItem> GetItems()
		{
			yield return new AgentDatabaseSupportItem();
			yield return new ScannerAndLogFilesSupportItem();
			yield return new ServiceLogFilesSupportItem();
			yield return new InstallerLogSupportItem();
			yield return new DebugLogDatabaseSupportItem();
			yield return new DeployLogDatabaseSupportItem();
			yield return new ApplicationEventLogSupportItem();
		}
	}
}
