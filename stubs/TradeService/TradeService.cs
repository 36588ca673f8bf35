// Plain stand-in for the marketplace's trade service (https://trade-service.example), written from this
// project's calls (MarketplaceSession, MarketplaceWire, MarketplaceAccountWire).
// It listens on this machine as the proxy named in HTTPS_PROXY, takes the client's CONNECT to
// trade-service.example:443 and serves TLS there with a self-signed certificate that it writes out as PEM
// to SSL_CERT_FILE, for the client to trust. It signs in with a Steam web ticket (the Steam stand-in's:
// the steam id, 8 bytes little-endian, then the challenge's audience) and answers from what it holds:
// the challenges it issued, the tokens it gave, and each account's listings, reservations, claims and
// transfers, which start empty. It takes no trades (native transfers are off), and it has no reviewed
// item adapter of its own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TradeService;

public sealed class TradeServiceHost : IDisposable
{
    private const string Host = "trade-service.example";
    private sealed record Challenge(string PollToken, string Nonce, string Audience, string Account);
    private sealed record Session(ulong SteamId, DateTime Created, DateTime Expires);
    private sealed class Account { public long Revision = 0; public List<object> Listings = new(), Reservations = new(), Claims = new(), Transfers = new(); }

    private readonly string _generation = Guid.NewGuid().ToString("N");
    private readonly Dictionary<string, Challenge> _challenges = new();
    private readonly Dictionary<string, Session> _sessions = new();
    private readonly Dictionary<ulong, Account> _accounts = new();
    private readonly List<object> _listings = new();
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _listener;
    public int Port { get; }

    public static void Main()
    {
        var proxy = new Uri(Environment.GetEnvironmentVariable("HTTPS_PROXY") ?? throw new InvalidOperationException("HTTPS_PROXY names this stand-in's address."));
        string pem = Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? throw new InvalidOperationException("SSL_CERT_FILE names the certificate file to write.");
        using var service = new TradeServiceHost(proxy.Port, pem);
        Console.WriteLine($"Trade service stand-in for {Host} on 127.0.0.1:{service.Port}; certificate in {pem}.");
        Task.Delay(-1).Wait();
    }

    /// <summary>Makes the certificate, writes it to <paramref name="pemPath"/> and listens on 127.0.0.1:<paramref name="port"/> (0: any free port).</summary>
    public TradeServiceHost(int port, string pemPath)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + Host, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(Host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        File.WriteAllText(pemPath, _certificate.ExportCertificatePem() + "\n");
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(Accept);
    }

    public void Dispose() => _listener.Stop();

    private async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    // The proxy's part: CONNECT to the service's host, then TLS and HTTP/1.1 requests until the client closes.
    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                string[] connect = (await Head(stream))?.Split(' ');
                // Unlike a general forward proxy, which tunnels a CONNECT to whatever host and
                // port it names, this one opens a tunnel only for the trade service's host on port
                // 443 and answers anything else with 403 and closes.
                if (connect == null || connect.Length < 2 || connect[0] != "CONNECT" || connect[1] != Host + ":443")
                {
                    await Write(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }
                await Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                using var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(_certificate);
                while (await Head(tls) is string head)
                {
                    string[] lines = head.Split("\r\n");
                    string[] start = lines[0].Split(' ');
                    var headers = lines.Skip(1).Select(line => line.Split(':', 2)).Where(pair => pair.Length == 2)
                        .ToDictionary(pair => pair[0].Trim().ToLowerInvariant(), pair => pair[1].Trim());
                    // Only a Content-Length body is read, unlike an HTTP/1.1 server, which must
                    // also take a chunked Transfer-Encoding body; a request without Content-Length
                    // is taken to have an empty body.
                    var body = new byte[headers.TryGetValue("content-length", out string length) ? int.Parse(length, CultureInfo.InvariantCulture) : 0];
                    await tls.ReadExactlyAsync(body);
                    headers.TryGetValue("authorization", out string authorization);
                    (int status, object reply) = Answer(start[0], start[1], authorization ?? "", body);
                    Console.WriteLine($"{start[0]} {start[1]} {status}");
                    byte[] json = reply == null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(reply);
                    await Write(tls, $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Refused")}\r\n" + (json.Length > 0 ? "Content-Type: application/json\r\n" : "") + $"Content-Length: {json.Length}\r\n\r\n");
                    await tls.WriteAsync(json);
                }
            }
            catch (Exception ex) when (ex is IOException or System.Security.Authentication.AuthenticationException or SocketException) { }
        }
    }

    private static async Task<string> Head(Stream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (bytes.Count < 4 || bytes[^4] != '\r' || bytes[^3] != '\n' || bytes[^2] != '\r' || bytes[^1] != '\n')
        {
            if (await stream.ReadAsync(one) == 0) return null;
            bytes.Add(one[0]);
        }
        return Encoding.ASCII.GetString(bytes.ToArray(), 0, bytes.Count - 4);
    }

    private static Task Write(Stream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    private (int, object) Answer(string method, string target, string authorization, byte[] body)
    {
        string path = target.Split('?')[0];
        lock (_sessions)
        {
            Session session = authorization.StartsWith("Bearer ", StringComparison.Ordinal) && _sessions.TryGetValue(authorization.Substring(7), out Session found) && found.Expires > DateTime.UtcNow ? found : null;
            switch (method + " " + path)
            {
                case "GET /v1/capabilities":
                    return (200, new { protocol = "beyond-market/1", version = "1", authenticationConfigured = true, nativeTransfersEnabled = false, maximumPageSize = 20, itemAdapterStatus = "review-required", storeGeneration = _generation, maximumPrice = 100000000 });
                case "GET /v2/account/capabilities":
                    return (200, new { protocol = "beyond-market/2", domain = "beyond-account-transfer/1", ownership = "steam-account", ticketVersion = 1, generation = _generation, authenticationConfigured = true, nativeTransfersEnabled = false, catalogueReady = false, maximumPageSize = 20, maximumPrice = 100000000 });
                case "GET /v2/auth/steam-ticket/capabilities":
                    return (200, new { version = 2, appId = 892970, maxTicketBytes = 2560 });
                case "POST /v2/auth/steam-ticket/challenges":
                {
                    string id = Guid.NewGuid().ToString("N");
                    var challenge = new Challenge(Secret(), Secret(), "beyondm2" + Guid.NewGuid().ToString("N").Substring(0, 16), "steam-ticket:" + id);
                    _challenges[id] = challenge;
                    return (200, new { requestId = id, pollToken = challenge.PollToken, audience = challenge.Audience, challengeNonce = challenge.Nonce, account = challenge.Account });
                }
                case "POST /v2/auth/steam-ticket/poll":
                    return (200, Poll(JsonDocument.Parse(body).RootElement));
                case "GET /v1/auth/account":
                    return session == null ? (401, null) : (200, new { steamId = session.SteamId.ToString(CultureInfo.InvariantCulture), expiresAt = Time(session.Expires) });
                case "GET /v1/listings":
                    return session == null ? (401, null) : (200, new { listings = _listings.Take(int.Parse(Query(target, "limit"), CultureInfo.InvariantCulture)), nextListingId = (string)null });
                case "GET /v2/account/overview":
                {
                    if (session == null) return (401, null);
                    Account account = _accounts[session.SteamId];
                    return (200, new { revision = account.Revision, listings = account.Listings, reservations = account.Reservations, claims = account.Claims, transfers = account.Transfers });
                }
                case "GET /v2/account/limits":
                    return session == null ? (401, null) : (200, new { protocol = "beyond-account-limits/1", capacity = 20 });
                default:
                    return (404, null);
            }
        }
    }

    // Approves only a challenge it issued, once, with its poll token and nonce, and a ticket for its audience.
    private object Poll(JsonElement request)
    {
        string id = request.GetProperty("requestId").GetString();
        byte[] ticket = Convert.FromHexString(request.GetProperty("ticket").GetString());
        if (!_challenges.Remove(id, out Challenge challenge) || request.GetProperty("pollToken").GetString() != challenge.PollToken ||
            request.GetProperty("challengeNonce").GetString() != challenge.Nonce || ticket.Length <= 8 ||
            Encoding.UTF8.GetString(ticket, 8, ticket.Length - 8) != challenge.Audience)
            return new { status = "denied", accessToken = (string)null, account = (string)null, authVersion = (int?)null, createdAt = (string)null, expiresAt = (string)null };
        ulong steam = BitConverter.ToUInt64(ticket, 0);
        DateTime created = DateTime.UtcNow;
        var session = new Session(steam, created, created.AddHours(2));
        string token = "bm1." + Secret();
        _sessions[token] = session;
        if (!_accounts.ContainsKey(steam)) _accounts[steam] = new Account();
        return new { status = "approved", accessToken = token, account = challenge.Account, authVersion = 2, createdAt = Time(session.Created), expiresAt = Time(session.Expires) };
    }

    private static string Query(string target, string name) =>
        target.Split('?').Skip(1).SelectMany(query => query.Split('&')).Select(pair => pair.Split('=', 2)).Where(pair => pair[0] == name).Select(pair => Uri.UnescapeDataString(pair[1])).FirstOrDefault();

    private static string Secret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Time(DateTime value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
