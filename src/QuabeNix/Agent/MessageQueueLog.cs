using System;
using QuabeNix.Diagnostics;

namespace QuabeNix.Agent;

/// <summary>
/// The framework's IMessageQueueLog, registered by the product assemblies: every queue event of
/// a bundle with a message goes to the AgentMessageArchive table of the database, and the
/// message body, once per message, to AgentMessageLog. Polls are not recorded.
/// </summary>
internal sealed class MessageQueueLog : IMessageQueueLog
{
    public void Write(object queue, MessageQueueEventType eventType, IBundledMessage message)
    {
        if (message.Data.IsEmpty())
            return;

        // The log is a diagnostic record: failing to write it must not stop the queue.
        try
        {
            var bundle = message as BundledMessage;
            var guid = (bundle?.MessageGuid ?? Guid.Empty).ToString();
            var now = DateTime.UtcNow.ToRoundTripString();

            using var db = DatabaseManager.Current.Connect();
            db.Execute("insert into AgentMessageArchive (MessageGuid, Created, AgentId, Name, Type, SupersedeCode, Version, Extended) values (@0, @1, @2, @3, @4, null, @5, @6)",
                guid, now, bundle?.AgentId.ToString(), bundle?.Name, eventType.ToString(), AppInfo.Entry.Version.AsString(),
                $"{queue} {message.Extended.StatusFromQueue}".Trim());
            db.Execute("insert into AgentMessageLog (MessageGuid, Created, Message) select @0, @1, @2 where not exists (select 1 from AgentMessageLog where MessageGuid = @0)",
                guid, now, message.Data);
        }
        catch (Exception ex)
        {
            Log.Current.Debug(ex);
        }
    }
}
