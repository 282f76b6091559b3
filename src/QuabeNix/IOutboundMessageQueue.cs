using System;

namespace QuabeNix;

public interface IOutboundMessageQueue
{
    /// <summary>
    /// Reports that sending the bundle failed with the given error.
    /// </summary>
    void Fail(IBundledMessage message, Exception error);
}
