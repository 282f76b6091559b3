/*
 * Persists outgoing agent messages in a SQLite file next to the agent database and forwards them
 * to the server in insertion order. SendMessage hands messages to a batch queue. WriteMessages
 * stores each one, first removing queued rows with the same supersede code, then starts the
 * processing trigger. ProcessQueue reads the oldest row and sends it over one shared client
 * connection; it deletes the row only after a successful send and passes the response to the
 * inbound queue. The first failure stops the pass and leaves the message in place. A recurring
 * cleanup drops rows older than 30 days.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using QuabeNix.Containers;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.Serialization;
using QuabeNix.AllaLia;
using QuabeNix.Threading;

namespace QuabeNix.ZALVOTOInventory
{
	sealed class OutboundMessageQueue
	{
		[NotNull]
		readonly SqliteConnectionString OutboundMessagesConnectionString;
		[NotNull]
		readonly DelayedTrigger ProcessQueueTrigger;
		readonly BatchProcessingQueue<IAgentMessage> WriteMessageQueue;

		public OutboundMessageQueue()
		{
			var connectionStringBuilder = new SqliteConnectionStringBuilder(Program.Server.DatabaseConfig.GetConnectionString());
			// Same folder as the agent database, in a separate file.
			connectionStringBuilder.FileName = Path.Combine(Assertion.NotNull(Path.GetDirectoryName(connectionStringBuilder.FileName)), "OutboundMessages.db");
			connectionStringBuilder.Pooling = true;
			connectionStringBuilder.WriteAheadLog = true;
			OutboundMessagesConnectionString = connectionStringBuilder;

			using (var connection = OpenDatabase())
			{
				connection.Schema.CreateTable("Messages", null, "MessageId", "Created", "Name", "SupersedeCode", "Data");
				connection.Schema.DropIndex("Messages", "MessageId");
				// These indexes serve the supersede-code delete in WriteMessages and the age-based
				// delete in DatabaseCleanup.
				connection.Schema.CreateIndex("Messages", "SupersedeCode");
				connection.Schema.CreateIndex("Messages", "Created");
			}

			WriteMessageQueue = new BatchProcessingQueue<IAgentMessage>(WriteMessages);
			ProcessQueueTrigger = new DelayedTrigger(ProcessQueue);
			
			// Runs once at construction, then every 15 minutes.
			var dbCleanupTrigger = new RecurringTrigger(DatabaseCleanup, TimeSpan.FromMinutes(15));
			dbCleanupTrigger.RunImmediately();
			dbCleanupTrigger.Start();
		}

		static ITracer Tracer => Program.Info.Tracer;

		void DatabaseCleanup()
		{
			using var connection = OpenDatabase();
			connection.Execute("delete from Messages where Created < datetime('now', '-30 days')");
			connection.GetFileSpaceUsedAndFree(out var used, out var free);

			// Vacuums only when more than 1,000,000 is used and free space exceeds used space.
			// With 2,000,000 used and 3,000,000 free it vacuums; with 500,000 free it does not.
			if (used > 1000000 && used < free)
			{
				connection.Vacuum();
			}
		}

		void DeleteOutboundMessage()
		{
			using var connection = OpenDatabase();
			// Removes the lowest RowId, the same row GetOutboundMessage reads first.
			connection.Execute("delete from Messages where RowId in (select min(RowId) from Messages)");
		}

		[CanBeNull]
		IAgentMessage GetOutboundMessage()
		{
			// Use a loop so we can loop when we get a deserialization error
			while (true)
			{
				try
				{
					using var connection = OpenDatabase();
					var value = connection.QueryScalar("select Data from Messages order by RowId limit 1");
					if (value == null)
					{
						return null;
					}

					return new Streamer().Deserialize<IAgentMessage>((byte[])value);
				}
				catch (SqliteException ex)
				{
					Log.Current.Warning(ex);
					return null;
				}
				catch (SerializationException)
				{
					DeleteOutboundMessage();
				}
			}
		}

		SqliteConnection OpenDatabase()
		{
			return SqliteConnection.OpenConnection(OutboundMessagesConnectionString);
		}

		void ProcessQueue()
		{
			AgentClientConnection connection = null;
			try
			{
				while (true)
				{
					var message = GetOutboundMessage();
					if (message == null)
					{
						break;
					}
					Tracer.Info("Outbound Message", message);

					try
					{
						if (connection == null)
						{
							connection = new AgentClientConnection();
						}

						var response = connection.SendMessage(message);
						// Deleted after the send returns and before the response is processed, so
						// a failure while processing does not resend it.
						DeleteOutboundMessage();

						Program.InboundQueue.ProcessMessage(response);
					}
					catch (Exception ex)
					{
						Log.Current.Debug(ex);
						// A failed send leaves the message at the head, and it is retried on the
						// next trigger.
						break;
					}
				}
			}
			finally
			{
				connection?.Dispose();
			}
		}

		void WriteMessages(IReadOnlyList<IAgentMessage> batch)
		{
			using (var connection = OpenDatabase())
			{
				foreach (var message in batch)
				{
					using (var transaction = connection.BeginTransaction())
					{
						// A message with a supersede code replaces any queued message with the
						// same code, so only the latest one is sent.
						if (message.SupersedeCode.IsNotEmpty())
						{
							connection.Execute("delete from Messages where SupersedeCode = @0", message.SupersedeCode);
						}

						connection.Insert("Messages", "MessageId, Created, Name, SupersedeCode, Data",
							message.MessageId,
							DateTime.UtcNow,
							message.ToString(),
							message.SupersedeCode,
							new Streamer().Serialize(message)
						);
						transaction.Commit();
					}
				}
			}

			ProcessQueueTrigger.Start();
		}

		public void SendMessage(IAgentMessage message)
		{
			// Messages are dropped, not queued, while no configuration is loaded.
			if (Program.Config == null || message == null)
			{
				return;
			}

			WriteMessageQueue.Enqueue(message);
		}
	}
}
