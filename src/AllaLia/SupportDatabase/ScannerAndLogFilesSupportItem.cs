/*
 * Adds every .log and .bak file in the agent database folder to a support upload as one item. It
 * also opens that folder in Explorer on request.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuabeNix.SupportDatabase;
using QuabeNix.Threading.Tasks;
using QuabeNix;
using QuabeNix.ZALVOTOInventory;
using QuabeNix.AllaLia;

namespace QuabeNix.AllaLia.SupportDatabase
{
	internal class ScannerAndLogFilesSupportItem : ISupportDatabaseItem
	{
		public ScannerAndLogFilesSupportItem() => SourceFolder = DatabaseManager.Current.Config.DatabaseFile.Directory;

		protected DirectoryInfo SourceFolder { get; }

		public async Task ExecuteAsync(ISupportDatabaseProcessor processor)
		{
			ContractPreconditions.ThrowOnArgumentIsNull(processor, nameof(processor));
			
			var bakFiles = SourceFolder.GetFiles("*.bak");
			// Union drops duplicates between the two lists, and only top-level files are included.
			// All files go to the processor at once, and if any AddFileAsync fails, the awaited
			// call throws.
			await Task.WhenAll(SourceFolder.GetFiles("*.log").Union(bakFiles).Select(file => processor.AddFileAsync(file)).ToArray());
		}

		public string Caption => "Scanner and log files (*.bak and *.log)";

		public string ToolTip => Caption;

		public bool CanOpenInUI => true;

		public void OpenInUI() => SourceFolder.OpenFolderInExplorer();

		public bool CanUpload
		{
			get
			{
				// Upload is offered whenever the folder exists, even if it holds no matching
				// files.
				SourceFolder.Refresh();
				return SourceFolder.Exists;
			}
		}
	}
}
