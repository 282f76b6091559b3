using Xunit;

namespace QuabeNix.AllaLia.Tests;

public class SmokeTests
{
    [Fact]
    public void Runs() => Assert.True(true);
}
