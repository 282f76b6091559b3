namespace QuabeNix.AllaLia
{
    using Adaptation.Providers;
    using Data;
    using Data.SQLite;

    /// <summary>
    /// Schema for the agent SQLite database Agent.db, with stored values encrypted using Rijndael
    /// and ApplicationEncryptionKey.
    /// </summary>
    internal class Schema : IDatabaseSchema
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="Schema" /> class.
        /// </summary>
        public Schema()
        {
            ApplicationEncryptionKey = "APPLICATION_ENCRYPTION_KEY_PLACEHOLDER";
            // The version follows the entry assembly, so it changes with each build.
            ApplicationVersion = AppInfo.Entry.Version;
            MinimumVersion = new System.Version(16, 1, 0, 0);
        }

        #region IDatabaseSchema Members

        /// <inheritdoc />
        /// <summary>
        ///     Gets a hard-coded text for encrypting values in the database; Do not change this key for release or all customer
        ///     databases will be useless
        /// </summary>
        public string ApplicationEncryptionKey { get; }

        public System.Version ApplicationVersion { get; }

        public System.Version MinimumVersion { get; }

        /// <inheritdoc />
        public string FileName => "Agent.db";

        /// <inheritdoc />
        public DatabaseEncryptionMethod EncryptionMethod => DatabaseEncryptionMethod.Rijndael;

        /// <inheritdoc />
        void IDatabaseSchema.Initialize(System.Version oldVersion)
        {
            using (var cn = DatabaseManager.Current.Connect())
            {
                // Both tables are created on every initialization with the same columns, whatever
                // oldVersion is. Column order follows the argument order.
                cn.Schema.CreateTable(Tables.AgentMessageArchive,
                                      null,
                                      Columns.MessageGuid,
                                      Columns.Created,
                                      Columns.AgentId,
                                      Columns.Name,
                                      Columns.Type,
                                      Columns.SupersedeCode,
                                      Columns.Version,
                                      Columns.Extended);

                // The log table holds the message body, and the archive holds metadata. Both are
                // keyed by MessageGuid with a Created time.
                cn.Schema.CreateTable(Tables.AgentMessageLog,
                                      null,
                                      Columns.MessageGuid,
                                      Columns.Created,
                                      Columns.Message);
            }
        }

        /// <inheritdoc />
        void IDatabaseSchema.PostInitialize(System.Version oldVersion)
        {
        }

        #endregion

        /// <summary>
        /// These values are the column names stored in existing databases. Changing a value means
        /// the schema no longer matches databases already on disk.
        /// </summary>
        internal static class Columns
        {
            /// <summary>
            ///     The Version column
            /// </summary>
            public const string Version = "Version";

            /// <summary>
            ///     The Database Version column
            /// </summary>
            public const string DatabaseVersion = "DatabaseVersion";

            /// <summary>
            ///     The DatabaseInfoHistoryId column
            /// </summary>
            public const string DatabaseInfoHistoryId = "DatabaseInfoHistoryId";

            /// <summary>
            ///     The Created column
            /// </summary>
            public const string Created = "Created";

            /// <summary>
            ///     The Extended column
            /// </summary>
            public const string Extended = "Extended";

            /// <summary>
            ///     The Queue column
            /// </summary>
            public const string Queue = "Queue";

            /// <summary>
            ///     The Name column
            /// </summary>
            public const string Name = "Name";

            /// <summary>
            ///     The MessageGuid column
            /// </summary>
            public const string MessageGuid = "MessageGuid";

            /// <summary>
            ///     The Message column
            /// </summary>
            public const string Message = "Message";

            /// <summary>
            ///     The AgentId column
            /// </summary>
            public const string AgentId = "AgentId";

            /// <summary>
            ///     The superseded id column
            /// </summary>
            public const string SupersedeCode = "SupersedeCode";

            /// <summary>
            ///     The Finished column
            /// </summary>
            public const string Finished = "Finished";

            /// <summary>
            ///     The Public Key column
            /// </summary>
            public const string PublicKey = "PublicKey";

            /// <summary>
            ///     The Started column
            /// </summary>
            public const string Started = "Started";

            /// <summary>
            ///     The Type column
            /// </summary>
            public const string Type = "Type";

            public const string Signature = "Signature";

            public const string Data = "Data";
        }

        /// <summary>
        /// The table names come from nameof. Renaming a constant therefore renames the table the
        /// code expects in existing databases.
        /// </summary>
        internal static class Tables
        {
            public const string AgentMessageLog = nameof(AgentMessageLog);
            public const string AgentMessageArchive = nameof(AgentMessageArchive);
        }
    }
}
