/*
 * Disposable client contract: sends an agent message, returns an agent message.
 */
using System;
using QuabeNix.AllaLia;

namespace QuabeNix.ZALVOTOInventory
{
	internal interface IAgentClient : IDisposable
	{
		IAgentMessage SendMessage(IAgentMessage message);
	}
}
