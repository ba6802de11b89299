/*
 * Builds the HttpClient used by the updater, with pooled connections, a long default timeout and
 * HTTP/2 preferred.
 */
using System.Net;

namespace PelriTra.Shared;

public static class ClienteHttpUpdater {
    public static HttpClient Crear(TimeSpan? timeout = null) {
        var manejador = new SocketsHttpHandler {
            MaxConnectionsPerServer = 8,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            AutomaticDecompression = DecompressionMethods.None
        };

        return new HttpClient(manejador) {
            Timeout = timeout ?? TimeSpan.FromMinutes(30),
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
    }
}
