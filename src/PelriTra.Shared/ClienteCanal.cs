/*
 * Downloads signed channel and manifest JSON from one base URL and verifies them with the given
 * public key. It also fetches large files with resumable range requests. The channel supplies the
 * manifest path, its signature path and its expected SHA-256, so ObtenerCanalAsync must run before
 * ObtenerManifiestoAsync.
 */
using System.Net;
using System.Net.Http.Headers;

namespace PelriTra.Shared;

public sealed class ClienteCanal {
    private readonly HttpClient _http;
    private readonly string _urlBase;
    private readonly byte[] _clavePublica;

    public ClienteCanal(HttpClient http, string urlBase, byte[] clavePublica) {
        _http = http;
        // Trailing slashes are trimmed because every request path below is joined with a single
        // "/".
        _urlBase = urlBase.TrimEnd('/');
        _clavePublica = clavePublica;
    }

    public async Task<(CanalPublicacion Canal, byte[] FirmaCanal)> ObtenerCanalAsync(
        string canal,
        string cache,
        CancellationToken cancelacion = default)
    {
        // Both "stable" and a plain name such as "beta" end up as "<name>.json", and a name that
        // already ends in ".json" is kept as given; the signature is fetched from the same path
        // with ".sig" appended.
        string nombre = canal == "stable" ? "stable.json" : canal;
        string ruta = nombre.EndsWith(".json") ? nombre : nombre + ".json";
        byte[] bytes = await _http.GetByteArrayAsync($"{_urlBase}/canales/{ruta}", cancelacion);
        byte[] firma = await _http.GetByteArrayAsync($"{_urlBase}/canales/{ruta}.sig", cancelacion);
        var resultado = JsonUpdater.Deserializar<CanalPublicacion>(bytes);

        // The check runs over the exact downloaded bytes, not the re-serialized object, so any
        // byte change makes it fail.
        if (!SeguridadCriptografica.Verificar(bytes, firma, _clavePublica)) {
            throw new InvalidDataException("La firma digital del canal no es valida.");
        }

        return (resultado, firma);
    }

    public async Task<ManifiestoPublicacion> ObtenerManifiestoAsync(
        CanalPublicacion canal,
        string cache,
        CancellationToken cancelacion = default)
    {
        byte[] bytes = await _http.GetByteArrayAsync($"{_urlBase}/{canal.ManifiestoRuta.TrimStart('/')}", cancelacion);
        byte[] firma = await _http.GetByteArrayAsync($"{_urlBase}/{canal.FirmaManifiestoRuta.TrimStart('/')}", cancelacion);
        // The manifest must both match the hash published in the channel and carry a valid
        // signature; only then are its bytes deserialized.
        ValidarManifiesto(canal, bytes, firma);
        return JsonUpdater.Deserializar<ManifiestoPublicacion>(bytes);
    }

    public async Task<long> DescargarReanudableAsync(
        string rutaRemota,
        string destinoParcial,
        CancellationToken cancelacion = default,
        Action<long>? bytesRecibidos = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinoParcial)!);
        // The length of an existing partial file becomes the resume offset, requested as an
        // open-ended Range starting at that byte.
        long existente = File.Exists(destinoParcial) ? new FileInfo(destinoParcial).Length : 0;
        using var solicitud = new HttpRequestMessage(HttpMethod.Get, _urlBase + "/" + rutaRemota.TrimStart('/'));
        if (existente > 0) {
            solicitud.Headers.Range = new RangeHeaderValue(existente, null);
        }

        using var respuesta = await _http.SendAsync(
            solicitud,
            HttpCompletionOption.ResponseHeadersRead,
            cancelacion);

        // A 416 reply to a resume request is taken to mean the file is already complete, and its
        // current length is returned without writing.
        if (existente > 0 && respuesta.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) {
            return existente;
        }

        // The method appends only on a 206 reply. If the server ignores Range and returns 200,
        // FileMode.Create truncates the partial file and the full body is rewritten from zero.
        bool anexar = existente > 0 && respuesta.StatusCode == HttpStatusCode.PartialContent;
        respuesta.EnsureSuccessStatusCode();

        await using var entrada = await respuesta.Content.ReadAsStreamAsync(cancelacion);
        await using var salida = new FileStream(
            destinoParcial,
            anexar ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            true);

        byte[] buffer = new byte[1024 * 1024];
        int leidos;
        while ((leidos = await entrada.ReadAsync(buffer, cancelacion)) > 0) {
            await salida.WriteAsync(buffer.AsMemory(0, leidos), cancelacion);
            // The callback receives each chunk size, not a running total, so the caller must add
            // the values up itself.
            bytesRecibidos?.Invoke(leidos);
        }

        // The result is the total file length on disk, including any bytes kept from earlier
        // attempts.
        return salida.Length;
    }

    private void ValidarManifiesto(CanalPublicacion canal, byte[] json, byte[] firma) {
        if (!string.Equals(SeguridadCriptografica.Sha256Hex(json), canal.ManifiestoSha256, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("El hash del manifiesto no coincide.");
        }

        if (!SeguridadCriptografica.Verificar(json, firma, _clavePublica)) {
            throw new InvalidDataException("La firma del manifiesto no es valida.");
        }
    }
}
