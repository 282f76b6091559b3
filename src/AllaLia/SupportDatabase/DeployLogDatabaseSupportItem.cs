/*
 * Offers the deploylog.db file to the support upload and opens its folder in Explorer on request.
 * The file is the one in the same folder as the agent database.
 */
namespace QuabeNix.AllaLia.SupportDatabase
{
    using System.IO;
    using QuabeNix.SupportDatabase;
    using ZALVOTOInventory.SupportDatabase;

    internal class DeployLogDatabaseSupportItem : SqliteDatabaseSupportItem
    {
        public DeployLogDatabaseSupportItem()
        {
            SourceFile = DatabaseManager.Current.Config.DatabaseFile.Directory.Assert()
                                        .GetFileInfo("deploylog.db");
        }

        public override bool CanOpenInUI => true;

        public override bool CanUpload
        {
            get
            {
                // The FileInfo is refreshed because it was cached at construction. This way a
                // deploy log created later still becomes uploadable.
                SourceFile.Refresh();
                return SourceFile.Exists;
            }
        }

        public override string Caption => "Deploy log (" + SourceFile.Name + ")";

        protected override FileInfo SourceFile { get; }

        public override string ToolTip => Caption;

        public override void OpenInUI()
        {
            SourceFile.Directory.Assert().OpenFolderInExplorer();
        }
    }
}
