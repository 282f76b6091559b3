using System.Linq;

namespace QuabeNix.AllaLia
{
    internal class AgentPrivateKey : Agent.BasePrivateKey, IAgentPrivateKey
    {
        public AgentPrivateKey()
            : base(DatabaseManager.Current) { }

        /// <summary>
        /// Stored as base64(entropy), a tab, then base64 of the protected UTF-8 XML. When
        /// Program.QA returns null, ProtectForUser does the protecting and fills the entropy.
        /// </summary>
        protected override string Encrypt(Data.RsaPrivateKey key)
        {
            var xml = base.Encrypt(key).Utf8Encode();
            byte[] entropy;
            xml = Program.QA.EncryptForUser(xml, out entropy) ??
                  Data.Encryption.ProtectForUser(xml, ref entropy);
            return entropy.Base64Encode() + '\t' + xml.Base64Encode();
        }

        protected override string Decrypt(string encrypted)
        {
            // Text without a tab gives null, so the base class creates and stores a new pair.
            if (encrypted.Contains('\t'))
            {
                var entropy = encrypted.SubstringBefore("\t").Base64Decode();
                var data = encrypted.SubstringAfter("\t").Base64Decode();
                data = Program.QA.DecryptForUser(data, entropy) ??
                       Data.Encryption.UnprotectForUser(data, entropy);
                return base.Decrypt(data.Utf8Decode());
            }
            return null;
        }
    }
}
