using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;

namespace QuabeNix.Serialization;

/// <summary>The binary serializer of the product: messages, bundles and errors to bytes and back.</summary>
public sealed class Streamer
{
    public Streamer() { }

    /// <param name="compressed">True when the bytes are gzip-compressed.</param>
    public static T Deserialize<T>(byte[] data, bool compressed)
    {
        Stream stream = new MemoryStream(data);
        if (compressed)
            stream = new GZipStream(stream, CompressionMode.Decompress);
        using (stream)
            return (T)new BinaryFormatter().Deserialize(stream);
    }

    public byte[] Serialize(object value)
    {
        using var stream = new MemoryStream();
        new BinaryFormatter().Serialize(stream, value);
        return stream.ToArray();
    }
}
