using System;
using System.Runtime.ExceptionServices;

namespace QuabeNix.Protocol;

/// <summary>An exception made transportable by Streamer; Throw raises it again on the other side.</summary>
[Serializable]
public sealed class ProtocolError
{
    private readonly Exception Error;

    public ProtocolError(Exception error)
    {
        // Exception types that are not serializable travel as a plain exception with the full text.
        Error = error.GetType().IsSerializable ? error : new Exception(error.ToString());
    }

    public void Throw() => ExceptionDispatchInfo.Capture(Error).Throw();
}
