using System;
using System.ServiceModel.Channels;

namespace QuabeNix.Protocol;

public static class ProtocolDefaults
{
    public static Binding CreateTcpBindingSecurityDisabled() => throw new NotSupportedException();
}
