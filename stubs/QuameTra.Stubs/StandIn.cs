// Stand-in for the launcher's two hosts on this machine: the studio's static HTTPS hosting
// (every host name but Central's) and the Central Service (CentralUrls.Production's host), served
// by Kestrel over HTTPS on 127.0.0.1 with a self-signed certificate made at start.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using QuameTra.Core.Auth;

namespace QuameTra.Stubs;

public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly X509Certificate2 _certificate;

    private StandIn(WebApplication app, X509Certificate2 certificate, string folder, Central central)
    {
        _app = app;
        _certificate = certificate;
        Folder = folder;
        Central = central;
        Publisher = new Publisher(folder);
    }

    /// <summary>The folder the static hosting serves.</summary>
    public string Folder { get; }

    public Publisher Publisher { get; }

    public Central Central { get; }

    public int Port { get; private set; }

    public static async Task<StandIn> StartAsync(string? folder = null)
    {
        folder ??= Directory.CreateTempSubdirectory("quametra-site-").FullName;
        var certificate = SelfSigned();
        var central = new Central();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
        var app = builder.Build();
        app.MapWhen(c => c.Request.Host.Host.Equals(CentralUrls.Production.Host, StringComparison.OrdinalIgnoreCase),
            branch => branch.UseRouting().UseEndpoints(central.Map));
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(folder),
            ServeUnknownFileTypes = true,
        });
        await app.StartAsync();
        var standIn = new StandIn(app, certificate, folder, central);
        standIn.Port = new Uri(app.Urls.First()).Port;
        return standIn;
    }

    /// <summary>
    /// A handler that connects every host name to the stand-in and trusts its certificate alone;
    /// redirects and cookies off, as LauncherHttp has them.
    /// </summary>
    public SocketsHttpHandler Handler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectCallback = async (_, ct) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                // The host and port the request names are ignored, so every host name reaches the
                // loopback port found at start. A default SocketsHttpHandler would connect to the
                // requested host and check its certificate against the system's trusted roots, not
                // against one certificate's hash.
                await socket.ConnectAsync(IPAddress.Loopback, Port, ct);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        },
        SslOptions =
        {
            RemoteCertificateValidationCallback = (_, presented, _, _) =>
                presented is not null && presented.GetCertHashString() == _certificate.GetCertHashString(),
        },
    };

    public HttpClient Client() => new(Handler()) { Timeout = TimeSpan.FromSeconds(60) };

    private static X509Certificate2 SelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=QuameTra stand-in", key, HashAlgorithmName.SHA256);
        var now = DateTimeOffset.UtcNow;
        using var made = request.CreateSelfSigned(now.AddDays(-1), now.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        _certificate.Dispose();
    }
}
