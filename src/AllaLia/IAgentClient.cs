/*
 * Disposable client that submits a bundled message and may return a reply or null.
 */
using System;
using QuabeNix.Data;
using QuabeNix.ZALVOTOInventory.Integration;

namespace QuabeNix.AllaLia
{
    internal interface IAgentClient : IDisposable
    {
        [CanBeNull]
        IBundledMessage Submit([NotNull] IBundledMessage message);
    }
}
