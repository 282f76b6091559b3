/*
 * Offers the agent database file as a support item; upload needs the file to exist, and opening
 * shows its folder.
 */
using System.IO;
using QuabeNix.Data;
using QuabeNix.SupportDatabase;

namespace QuabeNix.ZALVOTOInventory.SupportDatabase
{
	class AgentDatabaseSupportItem : SqliteDatabaseSupportItem
	{
		protected override FileInfo SourceFile { get; } = new FileInfo(Program.Server.DatabaseConfig.FileName);
		public override string Caption => "Agent database (" + SourceFile.Name + ")";
		public override string ToolTip => Caption;

		public override bool CanOpenInUI => true;

		public override void OpenInUI()
		{
			Assertion.NotNull(SourceFile.Directory).OpenFolderInExplorer();
		}

		public override bool CanUpload
		{
			get
			{
				// Refreshed so a file created or deleted after construction is seen.
				SourceFile.Refresh();
				return SourceFile.Exists;
			}
		}
	}
}
