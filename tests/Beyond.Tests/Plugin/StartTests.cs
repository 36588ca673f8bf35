/*
 * Checks through the shared host fixture that the plugin logged its load line with no stop
 * message, and that the status command gets a recognised, non-empty reply.
 */
using System.Linq;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>
/// The "host" collection makes xUnit share one HostFixture across its classes and run them one at a
/// time.
/// </summary>
[Collection("host")]
public class StartTests
{
    private readonly HostFixture _host;
    public StartTests(HostFixture host) => _host = host;

    [Fact]
    public void PluginLoadsAndAnswersStatus()
    {
        Assert.Contains(_host.Host.Log, l => l.Contains("Beyond 0.131.29 experimental Trial loaded; PathOfValheiman 6.0.16"));
        Assert.DoesNotContain(_host.Host.Log, l => l.Contains("has stopped"));
        var answer = _host.Type("beyond_status");
        Assert.DoesNotContain(answer, l => l.StartsWith("Unknown command"));
        Assert.NotEmpty(answer);
    }
}
