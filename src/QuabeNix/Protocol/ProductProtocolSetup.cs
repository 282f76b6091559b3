using System;

namespace QuabeNix.Protocol;

/// <summary>The framework's IProductProtocolSetup, registered by the product assemblies.</summary>
internal sealed class ProductProtocolSetup : IProductProtocolSetup
{
}
