using System;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// Hooks that act only in QA or debug mode. Otherwise they do nothing or return null.
    /// </summary>
    internal class QAInfo
    {
        public void SendStatusOverride(InternalClient client)
        {
            if (AppInfo.IsQAMode)
            {
                var status = StatusOverride;
                if (status != null)
                    client.AddHeader("StatusOverride", status.AsString());
            }
        }

        public void ReceiveStatusOverride(InternalClient client)
        {
            if (AppInfo.IsQAMode)
                if ((QA.QAMode.Inventory.Agent.StatusOverride = client.GetHeader("StatusOverride")) == "External")
                    throw new Exception("QAMode");
        }

        /// <summary>
        /// 30 seconds in QA mode. Null means no override.
        /// </summary>
        public TimeSpan? QAHeartbeatInterval => AppInfo.IsQAMode ? TimeSpan.FromSeconds(30) : (TimeSpan?)null;
        private QuabeNix.Agent.AgentStatus? StatusOverride => QA.QAMode.Inventory.Agent.StatusOverride.AsEnum<QuabeNix.Agent.AgentStatus>();
        public TimeSpan? OnStopTimeout => AppInfo.IsQAMode ? TimeSpan.FromSeconds(60) : (TimeSpan?)null;
        public string GetExternalServerUrl() => QA.QAMode.IsDebugSiteRunning("Agent") ? "http://localhost:5555/" : null;

        /// <summary>
        /// Outside debug or QA mode, both the result and entropy are null.
        /// </summary>
        public byte[] EncryptForUser(byte[] result, out byte[] entropy)
        {
            if (AppInfo.IsDebugOrQAMode)
                return Data.Encryption.ProtectForMachine(result, out entropy);
            entropy = null;
            return null;
        }

        public byte[] DecryptForUser(byte[] result, byte[] entropy)
        {
            if (AppInfo.IsDebugOrQAMode)
                return Data.Encryption.UnprotectForMachine(result, entropy);
            return null;
        }
    }
}
