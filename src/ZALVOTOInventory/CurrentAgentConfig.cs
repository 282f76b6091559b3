/*
 * Loads and stores the agent's id, server host, port and public key as named settings through
 * DatabaseManager.Current. Open reads them and returns null when the resulting config is not
 * valid. Save writes them back, creating an agent id first if none is set.
 */
using System;
using QuabeNix.AllaLia;

#nullable enable

namespace QuabeNix.ZALVOTOInventory
{
	public class CurrentAgentConfig : AgentConfig
	{
		public CurrentAgentConfig([NotNull] string fileName)
			 : base(fileName)
		{
		}

		private CurrentAgentConfig()
		{
		}

		public static CurrentAgentConfig? Open()
		{
			var config = new CurrentAgentConfig()
			{
				AgentId = DatabaseManager.Current.ReadSetting("AgentId").AsGuid(),
				ServerHostName = DatabaseManager.Current.ReadSetting("ServerHostName"),
				ServerPort = DatabaseManager.Current.ReadSetting("ServerPort").AsInt(),
			};
			
			var publicKeyString = DatabaseManager.Current.ReadSetting("ServerPublicKey");
			// The key is only parsed when a stored value exists; otherwise ServerPublicKey keeps
			// its default.
			if (publicKeyString.IsNotEmpty())
			{
				config.ServerPublicKey = new Data.RsaPublicKey(publicKeyString.AsXElement().NotNull());
			}
			
			return config.IsValid ? config : null;
		}

		public void Save()
		{
			// A new Guid is assigned on the first save, so the stored AgentId is not Guid.Empty.
			if (AgentId == Guid.Empty) AgentId = Guid.NewGuid();
			DatabaseManager.Current.WriteSetting("AgentId", AgentId.ToString());
			DatabaseManager.Current.WriteSetting("ServerHostName", ServerHostName);
			DatabaseManager.Current.WriteSetting("ServerPort", ServerPort.ToString());
			DatabaseManager.Current.WriteSetting("ServerPublicKey", ServerPublicKey.ToString());
		}
	}
}
