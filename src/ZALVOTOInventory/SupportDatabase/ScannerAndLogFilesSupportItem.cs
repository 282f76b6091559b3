/*
 * Adds every .log and .bak file in the agent database directory to the support package, and opens
 * that directory on request.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuabeNix.Data;
using QuabeNix.SupportDatabase;


namespace QuabeNix.ZALVOTOInventory.SupportDatabase
{
	class ScannerAndLogFilesSupportItem : ISupportDatabaseItem
	{
		protected DirectoryInfo SourceFolder { get; } = new DirectoryInfo(Program.Server.DatabaseConfig.Directory);

		public async Task ExecuteAsync(ISupportDatabaseProcessor processor)
		{
			processor.ThrowOnArgumentIsNull(nameof(processor));

			var backupFiles = SourceFolder.GetFiles("*.bak");
			// All files are added concurrently, and the call completes when every add finishes;
			// Union drops duplicates.
			await Task.WhenAll(SourceFolder.GetFiles("*.log").Union(backupFiles).Select(file => processor.AddFileAsync(file)).ToArray());
		}

		public string Caption => "Scanner and log files (*.bak and *.log)";
		public string ToolTip => Caption;

		public bool CanOpenInUI => true;

		public void OpenInUI()
		{
			SourceFolder.OpenFolderInExplorer();
		}

		public bool CanUpload
		{
			get
			{
				// Uploadable whenever the directory exists, even if it is empty.
				SourceFolder.Refresh();
				return SourceFolder.Exists;
			}
		}
	}
}
