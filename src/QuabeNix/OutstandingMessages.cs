using System;
using System.Collections.Generic;
using System.Linq;

namespace QuabeNix;

/// <summary>The guids of the messages the server still counts as outstanding for an agent.</summary>
[Serializable]
public class OutstandingMessages
{
    private readonly Guid[] _messageGuids;

    public OutstandingMessages(IEnumerable<Guid> messageGuids)
    {
        _messageGuids = messageGuids.ToArray();
    }

    public IReadOnlyCollection<Guid> MessageGuids => _messageGuids;

    public bool Contains(Guid messageGuid) => _messageGuids.Contains(messageGuid);
}
