using System;

namespace QuabeNix.Serialization;

public sealed class Streamer
{
    public Streamer() { }
    public static T Deserialize<T>(byte[] data, bool b) => throw new NotSupportedException();
    public byte[] Serialize(object value) => throw new NotSupportedException();
}
