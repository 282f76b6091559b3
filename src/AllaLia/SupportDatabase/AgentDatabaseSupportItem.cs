/*
 * Offers the agent's own database file to the support upload and opens its folder in Explorer on
 * request. The file path comes from the current database configuration.
 */
namespace QuabeNix.AllaLia.SupportDatabase
{
    using System.IO;
    using QuabeNix.SupportDatabase;
    using ZALVOTOInventory.SupportDatabase;

    internal class AgentDatabaseSupportItem : SqliteDatabaseSupportItem
    {
        public AgentDatabaseSupportItem()
        {
            SourceFile = DatabaseManager.Current.Config.DatabaseFile;
        }

        public override bool CanOpenInUI => true;

        public override bool CanUpload
        {
            get
            {
                // The FileInfo is created once in the constructor, so it is refreshed before
                // Exists is checked to reflect the current disk state.
                SourceFile.Refresh();
                return SourceFile.Exists;
            }
        }

        public override string Caption => "Agent database (" + SourceFile.Name + ")";

        protected override FileInfo SourceFile { get; }

        public override string ToolTip => Caption;

        public override void OpenInUI()
        {
            SourceFile.Directory.Assert().OpenFolderInExplorer();
        }
    }
}
