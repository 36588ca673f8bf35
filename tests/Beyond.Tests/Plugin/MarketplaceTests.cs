using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using Beyond.Plugin;
using TradeService;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>Hallvard's marketplace in the refuge, signed in with Steam at the trade service's stand-in.</summary>
[Collection("host")]
public class MarketplaceTests
{
    private readonly HostFixture _host;
    public MarketplaceTests(HostFixture host) => _host = host;

    private string Do(params string[] lines) => string.Join("\n", lines.SelectMany(_host.Type));

    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    // The client reaches the service as a host's settings would have it: its proxy (HTTPS_PROXY, here the
    // process's default proxy, read when the session first sends) and the certificate file (SSL_CERT_FILE,
    // read by the native TLS trust when it first builds a chain). Boss locks are off, as the config's.
    [Fact]
    public void HaldorOpensTheMarketplaceAndSignsInWithSteam()
    {
        string pem = Path.Combine(_host.Folder, "trade-service.pem");
        using var service = new TradeServiceHost(0, pem);
        IWebProxy proxy = HttpClient.DefaultProxy;
        string certificates = Environment.GetEnvironmentVariable("SSL_CERT_FILE");
        var locks = BeyondPlugin.Instance.Settings.LockFloorsBehindBossProgression;
        setenv("SSL_CERT_FILE", pem, 1);
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + service.Port);
        locks.Value = false;
        try
        {
            Do("wait 5", "beyond_unlockall", "spawn Eikthyr", "killall", "beyond_bank_add 2000", "wait 5", "key F8");
            _host.TravelToTrader();
            Do("use Haldor");
            // The sign-in's notice stands until the page it reloads arrives, so the window is read each frame.
            var clock = Stopwatch.StartNew();
            string market = Do("ui");
            while (!market.Contains("Signed in with Steam.") && clock.Elapsed.TotalSeconds < 20)
            {
                _host.Host.Tick(1);
                market = Do("ui");
            }
            Do("key Escape", "use mellarel.beyond.portal interaction", "wait 10");
            Assert.Contains("[Beyond marketplace]\n  Beyond Market", market);
            Assert.Contains("Signed in with Steam.", market);
        }
        finally
        {
            locks.Value = true;
            HttpClient.DefaultProxy = proxy;
            if (certificates == null) unsetenv("SSL_CERT_FILE"); else setenv("SSL_CERT_FILE", certificates, 1);
        }
    }
}
