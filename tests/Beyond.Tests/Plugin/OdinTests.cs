using System.Linq;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>The Allfather's challenge in the host world.</summary>
[Collection("host")]
public class OdinTests
{
    private readonly HostFixture _host;
    public OdinTests(HostFixture host) => _host = host;

    // The priest refuses the insult until the tribute catalogue is ready: each native lightning
    // weapon takes a seeded rare roll of two prefixes and two suffixes through the required mod's
    // rarity, affix catalogue and roller, read back through its API.
    [Fact]
    public void TheTributeCatalogueIsReadyForTheInsult()
    {
        string shown = string.Join("\n", _host.Type("beyond_status"));
        Assert.Contains("Allfather reward chest: ready; lightning tribute catalogue: 7/7 ready.", shown);
    }
}
