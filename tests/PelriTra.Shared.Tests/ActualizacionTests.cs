/*
 * Drives the launcher's update flow end to end against a Publicacion that signs editions into a
 * temp folder and serves them over HTTP. Each test publishes one or more builds, then calls the
 * ActualizarAsync helper, which fetches the stable channel, then the manifest it names, then runs
 * ActualizadorCliente into the client folder, in the same order the console launcher uses.
 * Publishing again overwrites the channel file, so the next fetch sees the newer build. xUnit
 * builds one instance per test, and IAsyncLifetime starts a fresh server and key pair before each
 * test and deletes everything after it.
 */
namespace PelriTra.Shared.Tests;

/// <summary>
/// The launcher's side: channel, manifest, downloads, first install, update and repair, against a
/// publication served over HTTP.
/// </summary>
public sealed class ActualizacionTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs; null! only silences the nullable
    /// warning until then.
    /// </summary>
    private Publicacion _publicacion = null!;
    /// <summary>
    /// The client folder lives inside the publication's temp tree, so DisposeAsync removes it
    /// together with the served files.
    /// </summary>
    private string Raiz => Path.Combine(_publicacion.Temporal, "cliente");

    /// <summary>
    /// Both editions share every file except system/texto.dat, whose text differs by language, so
    /// the analysis puts only that path into the per-language lists.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Ediciones(string version, string texto) => new()
    {
        ["es"] = Archivos(version, "texto es " + texto),
        ["en"] = Archivos(version, "text en " + texto),
    };

    /// <summary>
    /// "system/a.dat" and "data/b.dat" have equal bytes, so the package builder stores them once.
    /// Option.ini changes with the version, and v1 has data/viejo.dat where later versions have
    /// system/nuevo.dat, so moving from v1 to v2 adds one file and removes one.
    /// </summary>
    private static Dictionary<string, string> Archivos(string version, string texto)
    {
        var archivos = new Dictionary<string, string>
        {
            ["system/l2.ini"] = "ini comun",
            ["system/a.dat"] = "mismo contenido",
            ["data/b.dat"] = "mismo contenido",
            ["system/texto.dat"] = texto,
            ["system/Option.ini"] = "opciones " + version,
        };
        if (version == "v1")
            archivos["data/viejo.dat"] = "viejo";
        else
            archivos["system/nuevo.dat"] = "nuevo";
        return archivos;
    }

    public async Task InitializeAsync() => _publicacion = await Publicacion.IniciarAsync();
    public async Task DisposeAsync() => await _publicacion.DisposeAsync();

    private string Leer(string ruta) => File.ReadAllText(Path.Combine(Raiz, ruta));

    /// <summary>
    /// Channel and manifest copies always go under Raiz's launcher-data; the raiz argument changes
    /// only where the client is installed.
    /// </summary>
    private async Task<ResultadoActualizacion> ActualizarAsync(string idioma = "es", bool reparar = false, string? raiz = null)
    {
        var cliente = _publicacion.Cliente;
        var (canal, _) = await cliente.ObtenerCanalAsync("stable", Path.Combine(Raiz, "launcher-data", "canal.json"));
        var manifiesto = await cliente.ObtenerManifiestoAsync(canal, Path.Combine(Raiz, "launcher-data", "manifest.json"));
        return await new ActualizadorCliente(cliente, _publicacion.Url)
            .ActualizarAsync(raiz ?? Raiz, manifiesto, idioma, reparar);
    }

    [Fact]
    public async Task CanalYManifiestoSeVerificanConLaClaveDada()
    {
        var publicado = await _publicacion.PublicarAsync(1, Ediciones("v1", "1"));
        var cliente = _publicacion.Cliente;

        var (canal, firmaCanal) = await cliente.ObtenerCanalAsync("stable", Raiz);
        var manifiesto = await cliente.ObtenerManifiestoAsync(canal, Raiz);
        Assert.Equal(1, canal.Build);
        Assert.Equal(publicado.ManifestId, manifiesto.ManifestId);
        Assert.Equal(["en", "es"], manifiesto.Idiomas);

        // A freshly made key pair is not the publisher's, so the channel signature must fail.
        var otraClave = SeguridadCriptografica.CrearParFirma().ClavePublicaSpki;
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new ClienteCanal(_publicacion.Http, _publicacion.Url, otraClave).ObtenerCanalAsync("stable", Raiz));
        // A manifest signed with the right key but not the one the channel names.
        await _publicacion.PublicarAsync(1, Ediciones("v1", "otro"));
        // The republished manifest has other bytes, so the stale channel's recorded hash no longer
        // matches.
        await Assert.ThrowsAsync<InvalidDataException>(() => cliente.ObtenerManifiestoAsync(canal, Raiz));
        (canal, _) = await cliente.ObtenerCanalAsync("stable", Raiz);
        // Puts the channel's signature in place of the manifest's: made with the right key but
        // over other bytes, so it must be refused.
        File.WriteAllBytes(Path.Combine(_publicacion.Carpeta, canal.FirmaManifiestoRuta), firmaCanal);
        await Assert.ThrowsAsync<InvalidDataException>(() => cliente.ObtenerManifiestoAsync(canal, Raiz));
    }

    [Fact]
    public async Task DescargaReanudableContinuaElParcial()
    {
        await _publicacion.PublicarAsync(1, Ediciones("v1", "1"));
        var completo = File.ReadAllBytes(Path.Combine(_publicacion.Carpeta, "manifiestos/1.json"));
        var parcial = Path.Combine(Raiz, "manifiesto.part");
        Directory.CreateDirectory(Raiz);
        // Keeps the first half; e.g. a 1001-byte file leaves 500 bytes on disk and 501 to fetch.
        File.WriteAllBytes(parcial, completo[..(completo.Length / 2)]);

        long recibidos = 0;
        var largo = await _publicacion.Cliente.DescargarReanudableAsync("manifiestos/1.json", parcial,
            bytesRecibidos: n => recibidos += n);
        Assert.Equal(completo, File.ReadAllBytes(parcial));
        Assert.Equal(completo.Length, largo);
        // The callback counts only the bytes fetched in this call, not the ones already on disk.
        Assert.Equal(completo.Length - completo.Length / 2, recibidos);

        // A complete partial file gets 416 and is kept as it is.
        Assert.Equal(completo.Length, await _publicacion.Cliente.DescargarReanudableAsync("manifiestos/1.json", parcial));
        Assert.Equal(completo, File.ReadAllBytes(parcial));
    }

    [Fact]
    public async Task PrimeraInstalacionDesdePaquetes()
    {
        await _publicacion.PublicarAsync(1, Ediciones("v1", "1"), paquetes: true);

        // The language is matched ignoring case, so "ES" gets the "es" edition's files.
        var resultado = await ActualizarAsync("ES");
        foreach (var (ruta, contenido) in Archivos("v1", "texto es 1"))
            Assert.Equal(contenido, Leer(ruta));
        // All six v1 paths count, including a.dat and b.dat, although the package holds their
        // content once.
        Assert.Equal(6, resultado.Descargados);
        Assert.True(File.Exists(Path.Combine(Raiz, "launcher-data", "installed.json")));

        // Same length, other bytes: only the SHA-256 check can refuse it.
        var paquete = Path.Combine(_publicacion.Carpeta, "paquetes", "1-comun.l2pkg");
        var bytes = File.ReadAllBytes(paquete);
        // Flipping the last byte keeps the length unchanged.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(paquete, bytes);
        var otraRaiz = Path.Combine(_publicacion.Temporal, "otro");
        await Assert.ThrowsAsync<InvalidDataException>(() => ActualizarAsync(raiz: otraRaiz));
        // The refused download must not leave partial files behind in the cache.
        Assert.Empty(Directory.GetFiles(Path.Combine(otraRaiz, "launcher-data", "cache"), "*.part"));
    }

    [Fact]
    public async Task ActualizacionArchivoPorArchivo()
    {
        await _publicacion.PublicarAsync(1, Ediciones("v1", "1"), paquetes: true);
        await ActualizarAsync();
        File.WriteAllText(Path.Combine(Raiz, "usuario.txt"), "propio");
        // The user's edit to Option.ini must survive the update, and usuario.txt, listed in no
        // manifest, must not be deleted.
        File.WriteAllText(Path.Combine(Raiz, "system/Option.ini"), "mis opciones");

        // texto.dat is listed as common too, but the test expects the "es" package's copy to win.
        await _publicacion.PublicarAsync(2, Ediciones("v2", "2"),
            comunForzado: new() { ["system/texto.dat"] = "texto comun" });
        var resultado = await ActualizarAsync();
        // Only texto.dat changed and nuevo.dat is new; Option.ini changed on the server but is
        // preserved, and data/viejo.dat is the one removal.
        Assert.Equal(2, resultado.Descargados);
        Assert.Equal(1, resultado.Eliminados);
        Assert.Equal("texto es 2", Leer("system/texto.dat"));
        Assert.Equal("nuevo", Leer("system/nuevo.dat"));
        Assert.Equal("mis opciones", Leer("system/Option.ini"));
        Assert.Equal("propio", Leer("usuario.txt"));
        Assert.False(File.Exists(Path.Combine(Raiz, "data/viejo.dat")));

        // "fr" is not among the published languages.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ActualizarAsync("fr"));

        var manifiesto = await _publicacion.PublicarAsync(3, Ediciones("v2", "3"));
        var objeto = manifiesto.PaquetesIdioma["es"].Single().Objeto;
        // Objects sit under objects/<first two hex chars of the hash>/<hash>.br, the layout
        // Publicacion writes.
        File.WriteAllText(Path.Combine(_publicacion.Carpeta, "objects", objeto[..2], objeto + ".br"), "dañado");
        await Assert.ThrowsAsync<InvalidDataException>(() => ActualizarAsync());
        // The failed update leaves build 2's installed file as it was.
        Assert.Equal("texto es 2", Leer("system/texto.dat"));
    }

    [Fact]
    public async Task ReparacionRestauraUnArchivoDanado()
    {
        await _publicacion.PublicarAsync(1, Ediciones("v1", "1"), paquetes: true);
        await ActualizarAsync();
        // Same size and a matching record: only a repair hashes it.
        File.WriteAllText(Path.Combine(Raiz, "system/a.dat"), "mismo_contenido");

        var resultado = await ActualizarAsync(reparar: true);
        // Only the damaged file is fetched again.
        Assert.Equal(1, resultado.Descargados);
        Assert.Equal("mismo contenido", Leer("system/a.dat"));
    }
}
