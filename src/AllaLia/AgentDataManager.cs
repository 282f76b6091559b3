/*
 * Backs the agent with a local SQLite database: it reads and writes settings, resolves the
 * heartbeat interval, stores the last deployment id, places a message-queue folder beside the
 * database file and reports this machine as the agent. Dependencies are held as OnDemand wrappers
 * and read through properties. Every database call goes through the shared
 * DatabaseManager.Current. Initialize prepares that shared manager: it opens the file, registers
 * schema and config, checks the version, updates the schema and then logs the boot and queues
 * pending deploy work.
 */
using System;
using System.IO;
using QuabeNix.Agent;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.AllaLia.Deploy;

namespace QuabeNix.AllaLia
{
	[UsedImplicitly]
	internal sealed class AgentDataManager : IAgentDataManager, IAgentDatabase
	{
		/// <summary>
		/// Setting key used by both SetLastDeployRunnerId and GetLastDeployRunnerId, so the two
		/// always read and write the same setting.
		/// </summary>
		private const string LastDeployMessageGuidSettingName = "LastDeployMessageGuid";

		[NotNull] readonly OnDemand<IAgentProgram> AgentProgram;

		[NotNull] readonly OnDemand<IClientFactory> _clientFactory;

		/// <summary>
		/// Null until MessageQueueFolder is first read, then cached.
		/// </summary>
		[CanBeNull] DirectoryInfo _messageQueueFolder;

		[NotNull] readonly OnDemand<ITargetDatabaseConfig> _databaseConfig;

		[NotNull] readonly OnDemand<IDatabaseSchema> _databaseSchema;

		[NotNull] readonly OnDemand<IDeployRunner> _deployRunner;

		[NotNull] readonly OnDemand<ISessionEvents> _sessionEvents;

		[NotNull]
		IClientFactory ClientFactory => _clientFactory.Value;

		AgentDataManager([NotNull] OnDemand<ITargetDatabaseConfig> databaseConfig, [NotNull] OnDemand<IDatabaseSchema> databaseSchema, [NotNull] OnDemand<IAgentProgram> agentProgram, [NotNull] OnDemand<ISessionEvents> sessionEvents, [NotNull] OnDemand<IDeployRunner> deployRunner, [NotNull] OnDemand<IClientFactory> clientFactory)
		{
			AgentProgram = agentProgram;
			_clientFactory = clientFactory;
			_databaseSchema = databaseSchema;
			_databaseConfig = databaseConfig;
			_sessionEvents = sessionEvents;
			_deployRunner = deployRunner;
		}

		[NotNull]
		ITargetDatabaseConfig DatabaseConfig => _databaseConfig.Value;

		[NotNull]
		IDatabaseSchema DatabaseSchema => _databaseSchema.Value;

		[NotNull]
		DatabaseManager DataManager => DatabaseManager.Current;

		[NotNull]
		IDeployRunner DeployRunner => _deployRunner.Value;

		[NotNull]
		ISessionEvents SessionEvents => _sessionEvents.Value;

		/// <summary>
		/// Built on first read as a MessageQueues subfolder of the database file's directory and
		/// created on disk; later reads return the cached instance without touching the disk again.
		/// </summary>
		[NotNull]
		public DirectoryInfo MessageQueueFolder
		{
			get
			{
				if (_messageQueueFolder == null)
				{
					_messageQueueFolder = new DirectoryInfo(Path.Combine(
						Assertion.NotNull(DatabaseConfig.DatabaseFile.Directory).FullName,
						"MessageQueues"));
					_messageQueueFolder.Create();
				}
				return _messageQueueFolder;
			}
		}

		ISqliteConnection IAgentDatabase.Connect()
		{
			return DataManager.Connect();
		}

		/// <summary>
		/// Describes this machine's own agent: id and key come from the agent program, host name
		/// from the environment, status from the client factory, and the ComputerId is null; the
		/// agentId argument is not consulted.
		/// </summary>
		public IAgent GetAgent(Guid agentId)
		{
			return new Agent(null, AgentProgram.Value.AgentId, Environment.MachineName, ClientFactory.Status.Status, AgentProgram.Value.PrivateKey.PublicKey);
		}

		public AgentStatus? GetAgentStatus(Guid agentId)
		{
			return ClientFactory.Status.Status;
		}

		public string GetAgentComputerName(Guid agentId)
		{
			return Environment.MachineName;
		}

		/// <summary>
		/// The first non-null value wins, in this order: the QA override (only in QA mode), then
		/// the stored AgentHeartbeatInterval setting, then the program default.
		/// </summary>
		public TimeSpan AgentHeartbeatInterval
		{
			get
			{
				var databaseHeartbeatInterval = DataManager
					.ReadSetting("AgentHeartbeatInterval")
					.AsTimeSpan0();
				var heartbeatInterval = AppInfo.IsQAMode
					? Program.QA.QAHeartbeatInterval
					: null;
				heartbeatInterval = heartbeatInterval ?? databaseHeartbeatInterval;
				return heartbeatInterval ?? Program.Info.DefaultAgentHeartbeatInterval;
			}
			set
			{
				// Values below the default are raised to it, so the stored interval is never
				// shorter than the default; e.g. if the default were 5 minutes, a value of 1
				// minute would be stored as 5 minutes.
				if (value < Program.Info.DefaultAgentHeartbeatInterval) value = Program.Info.DefaultAgentHeartbeatInterval;
				DataManager.WriteSetting("AgentHeartbeatInterval", value.ToString());
			}
		}

		public void SaveAgentConfig(AgentConfigFile configFile)
		{
			var agentId = configFile.AgentId;
			// An empty AgentId in the config file gets a fresh Guid, so the stored AgentId is
			// never Guid.Empty.
			if (agentId == Guid.Empty) agentId = Guid.NewGuid();
			WriteSetting("AgentId", agentId.ToString());
			WriteSetting("ServerHostName", configFile.ServerHostName);
			WriteSetting("ServerPort", configFile.ServerPort.ToString());
			WriteSetting("ServerPublicKey", configFile.ServerPublicKey.ToString());
		}

		public void WriteSetting(string name, string value)
		{
			DataManager.WriteSetting(name, value);
		}

		/// <summary>
		/// Returns at once if the shared DatabaseManager is already initialized, so repeated calls
		/// do nothing. Any failure below is logged and the process exits with code -1 instead of
		/// throwing to the caller.
		/// </summary>
		public void Initialize()
		{
			if (DatabaseManager.IsInitialized) return;
			try
			{
				ITargetDatabaseConfig config = DatabaseConfig;
				using (ISqliteConnection db = SqliteConnection.OpenFile(config.DatabaseFile))
				{
					var schema = DatabaseSchema;
					// Registers schema and config with the shared manager that the DataManager
					// property returns for the later steps.
					DatabaseManager.Initialize(schema, config);
					if (AppInfo.IsDebug)
					{
						schema.Initialize(AppInfo.Entry.Version);
					}
					config.VerifyWriteAccessToDatabaseDirectory();
					// A Debug build resets the required version in the database so the upgrade check
					// that follows passes; any other build stops on a database of a newer version.
					if (AppInfo.IsDebug && config.ApplicationRequiresUpgrade)
					{
						db.Execute("update DatabaseInfo set RequiredVersion = '1.0'");
					}
					// Runs before UpdateSchema, so a database that fails this check is not touched
					// by the schema update.
					config.ThrowIfApplicationRequiresUpgrade();
					DataManager.UpdateSchema();
					DataManager.UseNewDates();
					SessionEvents.LogBootTime();
					// Runs last, after the schema is current and the boot time is logged.
					DeployRunner.EnqueuePendingDeployWithAgentRequest();
				}
			}
			catch (Exception ex)
			{
				Log.Current.Error(ex);
				Environment.Exit(-1);
			}
		}

		public Error ReadExternalError()
		{
			return Error.Create(ReadSetting("ExternalError"));
		}

		public string ReadSetting(string name)
		{
			return DataManager.ReadSetting(name);
		}

		public void SetLastDeployRunnerId(DeploymentId deploymentId)
		{
			WriteSetting(LastDeployMessageGuidSettingName, deploymentId.AsString());
		}

		[CanBeNull]
		public DeploymentId GetLastDeployRunnerId()
		{
			// Returns whatever AsRowId makes of the stored string; the result may be null.
			return ReadSetting(LastDeployMessageGuidSettingName).AsRowId<DeploymentId>();
		}

		ISqliteDatabaseConfig IAgentDatabase.Config => DatabaseConfig;

		/// <summary>
		/// Snapshot handed out by GetAgent; every value is fixed at construction.
		/// </summary>
		sealed class Agent : IAgent
		{
			public Agent(ComputerId id, Guid agentId, string hostName, AgentStatus status, IRsaPublicKey publicKey)
			{
				HostName = hostName;
				AgentId = agentId;
				Id = id;
				Status = status;
				PublicKey = publicKey;
			}

			public string HostName { get; }

			public Guid AgentId { get; }

			public ComputerId Id { get; }

			public AgentStatus Status { get; }

			public IRsaPublicKey PublicKey { get; }
		}
	}
}
