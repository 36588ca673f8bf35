using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>Jobs that need the required mod's own content, as its stand-in puts it into the host world.</summary>
[Collection("host")]
public class RequiredModTests
{
    private readonly HostFixture _host;
    public RequiredModTests(HostFixture host) => _host = host;

    [Fact]
    public void RecreationSpawnsTwoRunesOnTheModsCarrier() =>
        Assert.Contains("Spawned 2 Runes of Recreation at your feet (cheat-marked test items).", _host.Type("beyond_recreation 2"));
}
