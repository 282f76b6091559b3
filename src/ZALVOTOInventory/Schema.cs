/*
 * Describes the agent database schema. Its upgrade step creates the PendingScans table and, for
 * databases older than 16.0.0.1100, deletes settings named AgentPrivateKey*.
 */
using System;
using QuabeNix.Data;
using QuabeNix.Diagnostics;

namespace QuabeNix.ZALVOTOInventory
{
	class Schema : IDatabaseSchema, IDatabaseSchemaInfo
	{
		public string ApplicationEncryptionKey { get; } = "00000000-0000-0000-0000-000000000000";
		public Version ApplicationVersion { get; } = new Version(1, 1);
		public Version MinimumVersion { get; } = new Version(1, 0);

		void Initialize()
		{
			// Creation failures are logged as errors and not rethrown.
			try
			{
				using var connection = DatabaseManager.Current.Connect();
				connection.Schema.CreateTable("PendingScans", "PendingScanId", nameof(TargetScan.Created), nameof(TargetScan.Data), nameof(ScannerSubtask.Activity));
			}
			catch (Exception e)
			{
				Log.Current.Error(e);
			}
		}

		public void Initialize(Version oldVersion)
		{
			Initialize();

			if (oldVersion.IsOlderThan(16, 0, 0, 1100))
			{
				using var connection = DatabaseManager.Current.Connect();
				connection.Execute("delete from settings where name like 'AgentPrivateKey%'");
			}
		}

		public void PostInitialize(Version oldVersion)
		{
			// Debug builds repeat the table creation after initialization.
			if (AppInfo.IsDebug)
			{
				Initialize();
			}
		}
	}
}
