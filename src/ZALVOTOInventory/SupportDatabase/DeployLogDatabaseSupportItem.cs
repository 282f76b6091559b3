/*
 * Offers deploylog.db from the agent database directory as a support item; upload needs the file
 * to exist, and opening shows the directory.
 */
using System.IO;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.SupportDatabase;

namespace QuabeNix.ZALVOTOInventory.SupportDatabase
{
	class DeployLogDatabaseSupportItem : SqliteDatabaseSupportItem
	{
		protected override FileInfo SourceFile { get; } = new DirectoryInfo(Program.Server.DatabaseConfig.Directory).GetFileInfo("deploylog.db");

		public override bool CanOpenInUI => true;

		public override bool CanUpload
		{
			get
			{
				// Refresh clears cached state, so the check reflects the file as it is now.
				SourceFile.Refresh();
				return SourceFile.Exists;
			}
		}

		public override string Caption => "Deploy log (" + SourceFile.Name + ")";
		public override string ToolTip => Caption;

		public override void OpenInUI()
		{
			new DirectoryInfo(Program.Server.DatabaseConfig.Directory).OpenFolderInExplorer();
		}
	}
}
