/*
 * Loads the server connection settings from the agent database once, at construction: host name,
 * port, agent ID and the server public key. When no public key is stored, one is built from an RSA
 * key XML constant, and every value is read-only afterwards.
 */
using System;
using QuabeNix.Data;

namespace QuabeNix.AllaLia
{
    internal sealed class ServerConfig : IServerConfig
    {
        /// <summary>
        /// Parsed only when the database holds no ServerPublicKey setting.
        /// </summary>
        private const string DummyKeyText = "<RSAKeyValue><Modulus>rdi81c1rDG/RtMqOgRcJ2BM3T8Fg9ytJXa/IMaNc49qh5eojGmmLiFKNvCnxkzGoJxWc0RyR71aGApMRQREjvi92z0oh6q4ka23PkuUEcpQ8kqe+8CkE83Zxelnfc7NclXJ3c2IYjq9RBwH28P4aKTGnelBM+6nH2RPORArGlck=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public ServerConfig([NotNull] IAgentDataManager database)
        {
            database.ThrowOnArgumentIsNull(nameof(database));
            HostName = database.ReadSetting("ServerHostName").AsString();
            Port = database.ReadSetting("ServerPort").AsInt();
            AgentId = database.ReadSetting("AgentId").AsGuid();
            var serialized = database.ReadSetting("ServerPublicKey").AsXElement();
            // Null when the stored setting gives no XML element, which selects the built-in key.
            if (serialized == null)
            {
                // Assertion.NotNull guards the parse of the constant before the key is built.
                PublicKey = new RsaPublicKey(Assertion.NotNull(DummyKeyText.AsXElement()));
            }
            else
            {
                PublicKey = new RsaPublicKey(serialized);
            }
        }

        public IRsaPublicKey PublicKey { get; }

        public string HostName { get; }

        public int Port { get; }

        public Guid AgentId { get; }
    }
}
