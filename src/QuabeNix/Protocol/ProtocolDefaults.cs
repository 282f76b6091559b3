using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace QuabeNix.Protocol;

/// <summary>The standard WCF settings of the product's protocol.</summary>
public static class ProtocolDefaults
{
    /// <summary>The namespace of the protocol's message headers.</summary>
    public const string HeaderNamespace = "https://zalvoto.com/protocol";

    /// <summary>net.tcp without transport security, large messages, streamed answers (the installer download).</summary>
    public static Binding CreateTcpBindingSecurityDisabled() =>
        new NetTcpBinding(SecurityMode.None)
        {
            MaxReceivedMessageSize = int.MaxValue,
            MaxBufferSize = int.MaxValue,
            TransferMode = TransferMode.StreamedResponse,
            ReaderQuotas = { MaxArrayLength = int.MaxValue, MaxStringContentLength = int.MaxValue, MaxBytesPerRead = int.MaxValue },
            SendTimeout = TimeSpan.FromMinutes(5),
            ReceiveTimeout = TimeSpan.FromMinutes(5),
        };
}
