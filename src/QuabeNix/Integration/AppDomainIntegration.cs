using System;
using System.Collections.Generic;
using System.IO;

namespace QuabeNix.Integration;

public static class AppDomainIntegration
{
    public static AppDomainIntegration.ISession CreateRequestSession(FileInfo assemblyFile, Func<Transfer, Transfer> handler, IDictionary<string, object> values) => throw new NotSupportedException();

    public interface ISession
    {
        bool IsClosed { get; }
        void Close();
        void Open();
        void SendMessage(Transfer message);
    }
}
