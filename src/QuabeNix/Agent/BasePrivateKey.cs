using System.Security.Cryptography;
using System.Xml.Linq;
using QuabeNix.Data;

namespace QuabeNix.Agent;

/// <summary>
/// The agent's RSA key pair, kept in the database setting AgentPrivateKey. It is loaded on first use (it is
/// built before the database is initialised), and a new pair is created and stored when none is stored or the
/// stored one cannot be read. Signatures are SHA-256 with PKCS#1 v1.5 padding.
/// </summary>
public abstract class BasePrivateKey : IRsaPrivateKey
{
    private const string SettingName = "AgentPrivateKey";

    private readonly DatabaseManager _database;
    private readonly object _lock = new();
    private RsaPrivateKey _key;

    /// <summary>database may be null (not yet initialised): DatabaseManager.Current is used then.</summary>
    protected BasePrivateKey(DatabaseManager database) => _database = database;

    public IRsaPublicKey PublicKey => Key.PublicKey;

    public byte[] Sign(byte[] data) => Key.Sign(data);

    /// <summary>Turns the stored text back into the key's XML; null when it is not usable.</summary>
    protected virtual string Decrypt(string encrypted) => encrypted;

    /// <summary>The text stored for the key: its private XML.</summary>
    protected virtual string Encrypt(RsaPrivateKey key) => key.ToXml().ToString(SaveOptions.DisableFormatting);

    private RsaPrivateKey Key
    {
        get
        {
            lock (_lock)
                return _key ??= Load();
        }
    }

    private RsaPrivateKey Load()
    {
        var database = _database ?? DatabaseManager.Current;
        var stored = database.ReadSetting(SettingName);
        if (stored != null)
        {
            try
            {
                var xml = Decrypt(stored);
                if (xml != null)
                    return new RsaPrivateKey(xml.AsXElement());
            }
            catch (CryptographicException)
            {
                // Protected by another user or machine: replaced below.
            }
        }
        var key = RsaPrivateKey.Create();
        database.WriteSetting(SettingName, Encrypt(key));
        return key;
    }
}
