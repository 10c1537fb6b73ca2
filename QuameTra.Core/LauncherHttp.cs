using System.Net;

namespace QuameTra.Core;

/// <summary>
/// The one place the launcher constructs its HttpClient: redirects and
/// cookies off, a bounded connect, no automatic decompression, and a 60 s
/// request timeout.
/// </summary>
public static class LauncherHttp {
    /// <summary>
    /// Creates the launcher's HttpClient.
    /// </summary>
    public static HttpClient Create() {
        return new HttpClient(new SocketsHttpHandler {
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            AutomaticDecompression = DecompressionMethods.None, // bodies stream raw, as sent
        }) {
            // This outer timeout sits above the 30 s document deadline, so that deadline fires
            // first and is reported as a TimeoutException.
            Timeout = TimeSpan.FromSeconds(60),
        };
    }
}
