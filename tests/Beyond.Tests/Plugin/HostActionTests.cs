using Xunit;

namespace Beyond.Tests.Plugin;

[Collection("host")]
public class HostActionTests
{
    private readonly HostFixture _host;
    public HostActionTests(HostFixture host) => _host = host;

    [Fact]
    public void MenuKeyOpensTheBeyondMenu()
    {
        _host.Type("key F8");
        var screen = _host.Type("ui");
        _host.Type("key F8");
        Assert.Contains("[Beyond presentation]", screen);
        Assert.Contains("  Settings", screen);
    }
}
