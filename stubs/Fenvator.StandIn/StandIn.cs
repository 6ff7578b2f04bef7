// Stands in for the hosting of the account service (UCP) and the update feed: one HTTPS port on
// 127.0.0.1 with a self-signed certificate made at start, plus the game server's UDP sockets.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Fenvator.StandIn;

public sealed class StandInOptions
{
    /// <summary>Accounts, characters, skins and mods; by default the data folder copied to output.</summary>
    public string DataFolder { get; init; } = Path.Combine(AppContext.BaseDirectory, "StandIn", "data");
    /// <summary>Where the game server listens, on each profile's port.</summary>
    public string GameServerAddress { get; init; } = "127.0.0.2";
    /// <summary>0 takes a free port.</summary>
    public int HttpsPort { get; init; }
}

public sealed class StandIn : IAsyncDisposable
{
    /// <summary>The host names of the launcher's defaults; the transport connects them all here.</summary>
    internal static readonly string[] HostNames = ["ucp.fenvator.example", "updates.fenvator.example"];

    private readonly WebApplication app;

    private StandIn(WebApplication app, X509Certificate2 certificate, AccountService accounts,
        ModCatalogs mods, UpdateFeed feed, GameServer gameServer)
    {
        this.app = app;
        Certificate = certificate;
        Accounts = accounts;
        Mods = mods;
        Feed = feed;
        GameServer = gameServer;
    }

    public X509Certificate2 Certificate { get; }
    public AccountService Accounts { get; }
    public ModCatalogs Mods { get; }
    public UpdateFeed Feed { get; }
    public GameServer GameServer { get; }
    public int HttpsPort { get; private set; }

    public static async Task<StandIn> StartAsync(StandInOptions options)
    {
        var keys = Path.Combine(AppContext.BaseDirectory, "StandIn", "keys");
        var signing = new Dictionary<string, string>
        {
            ["live"] = File.ReadAllText(Path.Combine(keys, "live-private.pem")),
            ["test"] = File.ReadAllText(Path.Combine(keys, "test-private.pem"))
        };
        var certificate = CreateCertificate();
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(
            IPAddress.Loopback, options.HttpsPort, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.UseWebSockets();

        var gameAddress = IPAddress.Parse(options.GameServerAddress);
        var accounts = new AccountService(options.DataFolder, gameAddress);
        var mods = new ModCatalogs(options.DataFolder, signing);
        var feed = new UpdateFeed(signing);
        accounts.Map(app);
        mods.Map(app, accounts);
        feed.Map(app);
        var gameServer = new GameServer(gameAddress, accounts);
        var standIn = new StandIn(app, certificate, accounts, mods, feed, gameServer);
        await app.StartAsync().ConfigureAwait(false);
        standIn.HttpsPort = new Uri(app.Urls.Single()).Port;
        return standIn;
    }

    /// <summary>
    /// Connects every host to 127.0.0.1:HttpsPort and trusts only this stand-in's certificate.
    /// </summary>
    public HttpClient CreateTransport() => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectCallback = async (_, token) =>
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(IPAddress.Loopback, HttpsPort, token).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        },
        SslOptions = { RemoteCertificateValidationCallback = (_, presented, _, _) =>
            presented is not null && presented.GetCertHash(HashAlgorithmName.SHA256)
                .AsSpan().SequenceEqual(Certificate.GetCertHash(HashAlgorithmName.SHA256)) }
    });

    public async ValueTask DisposeAsync()
    {
        GameServer.Dispose();
        await app.StopAsync().ConfigureAwait(false);
        await app.DisposeAsync().ConfigureAwait(false);
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=FENVATOR stand-in", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var name in HostNames) names.AddDnsName(name);
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Reloaded from PKCS#12 because Windows' TLS can't use the ephemeral key of a new certificate.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }
}
