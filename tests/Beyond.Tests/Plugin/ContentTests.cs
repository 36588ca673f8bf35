/*
 * Reads the host's startup log for the asset probe and the floor enemy registry. Every probed
 * prefab must be available with none missing, and the registry must report 27/97 ready with no
 * missing biome combat reference.
 */
using System.Linq;
using Xunit;

namespace Beyond.Tests.Plugin;

[Collection("host")]
public class ContentTests
{
    private readonly HostFixture _host;
    public ContentTests(HostFixture host) => _host = host;

    [Fact]
    public void GamePrefabsServeTheAssetProbeAndTheFloorEnemies()
    {
        var log = _host.Host.Log;
        Assert.Contains(log, l => l.Contains("entrance totem: StatueEvil = available") && l.Contains("currency: Coins = available"));
        Assert.DoesNotContain(log, l => l.Contains(" = missing"));
        Assert.Contains(log, l => l.Contains("Beyond dungeon enemy registry: 27/97 ready"));
        Assert.DoesNotContain(log, l => l.Contains("Missing native biome combat reference"));
    }
}
