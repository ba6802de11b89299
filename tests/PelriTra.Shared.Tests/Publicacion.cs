/*
 * Plays the publisher in the tests: it writes source editions to disk, runs the library's
 * analysis, compresses each file into a content-addressed objects folder, optionally builds
 * install packages, then signs and writes a manifest and the stable channel that points to it.
 * IniciarAsync has to be called first; it starts a static-file server on a free loopback port over
 * the servidor folder, so whatever PublicarAsync writes there can be downloaded at once. One
 * signing key pair is made per instance, and Cliente hands out channel clients that verify with
 * its public key. DisposeAsync stops the server and deletes the whole temp tree.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace PelriTra.Shared.Tests;

/// <summary>
/// Publishes client editions with the library's own publishing calls into a temp folder and serves
/// that folder over HTTP on 127.0.0.1, as the update server does.
/// </summary>
public sealed class Publicacion : IAsyncDisposable
{
    private readonly WebApplication _servidor;
    private readonly byte[] _clavePrivada;

    public string Temporal { get; }
    public string Carpeta => Path.Combine(Temporal, "servidor");
    /// <summary>
    /// Port 0 lets the OS choose a free port; the bound address is read back from Urls once
    /// StartAsync has run.
    /// </summary>
    public string Url => _servidor.Urls.First();
    public byte[] ClavePublica { get; }
    public HttpClient Http { get; } = ClienteHttpUpdater.Crear();
    /// <summary>
    /// Returns a new ClienteCanal on each access, all sharing the one HttpClient disposed in
    /// DisposeAsync.
    /// </summary>
    public ClienteCanal Cliente => new(Http, Url, ClavePublica);

    private Publicacion(WebApplication servidor, string temporal)
    {
        _servidor = servidor;
        Temporal = temporal;
        (_clavePrivada, ClavePublica) = SeguridadCriptografica.CrearParFirma();
    }

    public static async Task<Publicacion> IniciarAsync()
    {
        // The random-suffixed temp folder keeps parallel test classes apart.
        var temporal = Directory.CreateTempSubdirectory("pelritra-").FullName;
        Directory.CreateDirectory(Path.Combine(temporal, "servidor"));
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var servidor = builder.Build();
        // ServeUnknownFileTypes lets the static-file middleware serve .sig, .br and package files,
        // which have no known content type and would otherwise not be served.
        servidor.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.Combine(temporal, "servidor")),
            ServeUnknownFileTypes = true,
        });
        await servidor.StartAsync();
        return new Publicacion(servidor, temporal);
    }

    /// <summary>
    /// ediciones: language, then relative path and content. comunForzado lists files published as
    /// common on top of the analysis, as a publisher may list them.
    /// </summary>
    public async Task<ManifiestoPublicacion> PublicarAsync(
        long build,
        Dictionary<string, Dictionary<string, string>> ediciones,
        bool paquetes = false,
        Dictionary<string, string>? comunForzado = null)
    {
        // Sources go under fuentes/<build>/<language>, so an earlier build's sources stay on disk.
        var fuentes = Path.Combine(Temporal, "fuentes", build.ToString());
        var variantes = new List<VarianteCliente>();
        foreach (var (idioma, archivos) in ediciones)
        {
            variantes.Add(new VarianteCliente(idioma, Path.Combine(fuentes, idioma)));
            foreach (var (ruta, contenido) in archivos)
                Escribir(Path.Combine(fuentes, idioma, ruta), contenido);
        }
        var resumen = await new AnalizadorCliente().AnalizarAsync(variantes, build);
        var comun = resumen.Comun.ToList();
        // Forced files are written under "forzado" and appended to the common list with their size
        // and hash measured from the written file, even when a language list has the same path.
        foreach (var (ruta, contenido) in comunForzado ?? [])
        {
            var fisica = Escribir(Path.Combine(fuentes, "forzado", ruta), contenido);
            comun.Add(new ArchivoFuente
            {
                RutaFisica = fisica, RutaRelativa = ruta, Tamano = new FileInfo(fisica).Length,
                Sha256 = await SeguridadCriptografica.Sha256ArchivoAsync(fisica),
            });
        }

        var objetosIdioma = new Dictionary<string, IReadOnlyList<ArchivoPublicacion>>();
        var listaPaquetes = new List<PaqueteInstalacion>();
        var paquetesIdioma = new Dictionary<string, IReadOnlyList<string>>();
        if (paquetes)
            listaPaquetes.Add(await PaqueteAsync($"{build}-comun", comun));
        foreach (var (idioma, lista) in resumen.PaquetesIdioma)
        {
            objetosIdioma[idioma] = await ObjetosAsync(lista);
            if (!paquetes)
                continue;
            listaPaquetes.Add(await PaqueteAsync($"{build}-{idioma}", lista));
            // Each language points at exactly one package, named "<build>-<language>".
            paquetesIdioma[idioma] = [$"{build}-{idioma}"];
        }

        var manifiesto = new ManifiestoPublicacion
        {
            Build = build,
            ManifestId = SeguridadCriptografica.Sha256Hex(Encoding.UTF8.GetBytes($"build {build}")),
            CreadoUtc = DateTimeOffset.UtcNow,
            Idiomas = resumen.Idiomas,
            Comun = await ObjetosAsync(comun),
            PaquetesIdioma = objetosIdioma,
            PaquetesInstalacion = listaPaquetes,
            PaquetesInstalacionComun = paquetes ? [$"{build}-comun"] : [],
            PaquetesInstalacionIdioma = paquetesIdioma,
        };
        var rutaManifiesto = $"manifiestos/{build}.json";
        // The channel records the hash of these exact bytes, the same ones that are written and
        // signed.
        var bytesManifiesto = FirmarYEscribir(rutaManifiesto, manifiesto);
        // Every publish overwrites the single stable channel, so clients move to the latest build.
        FirmarYEscribir("canales/stable.json", new CanalPublicacion
        {
            Canal = "stable",
            Build = build,
            ManifiestoRuta = rutaManifiesto,
            ManifiestoSha256 = SeguridadCriptografica.Sha256Hex(bytesManifiesto),
            FirmaManifiestoRuta = rutaManifiesto + ".sig",
            Launcher = new ArtefactoLauncher { Version = "1.0.0", Ruta = "launcher/PelriTraLauncher.exe", Sha256 = new string('0', 64), Tamano = 0 },
            ActivadoUtc = DateTimeOffset.UtcNow,
        });
        return manifiesto;
    }

    private static string Escribir(string ruta, string contenido)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        File.WriteAllText(ruta, contenido);
        return ruta;
    }

    private byte[] FirmarYEscribir<T>(string ruta, T valor)
    {
        var bytes = JsonUpdater.Serializar(valor);
        var destino = Path.Combine(Carpeta, ruta);
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        File.WriteAllBytes(destino, bytes);
        // The signature covers the exact serialized bytes on disk and sits beside them with a
        // ".sig" suffix, the path the channel names as FirmaManifiestoRuta.
        File.WriteAllBytes(destino + ".sig", SeguridadCriptografica.Firmar(bytes, _clavePrivada));
        return bytes;
    }

    private async Task<IReadOnlyList<ArchivoPublicacion>> ObjetosAsync(IReadOnlyList<ArchivoFuente> fuentes)
    {
        var objetos = new List<ArchivoPublicacion>();
        foreach (var fuente in fuentes)
        {
            // Named by the uncompressed hash, so equal contents map to one object path; it is
            // compressed again on each publish.
            var objeto = Path.Combine(Carpeta, "objects", fuente.Sha256[..2], fuente.Sha256 + CompresionObjetos.Extension);
            await CompresionObjetos.ComprimirAsync(fuente.RutaFisica, objeto);
            objetos.Add(new ArchivoPublicacion
            {
                Ruta = fuente.RutaRelativa, Tamano = fuente.Tamano, Sha256 = fuente.Sha256, Objeto = fuente.Sha256,
                TamanoComprimido = new FileInfo(objeto).Length,
                Sha256Comprimido = await SeguridadCriptografica.Sha256ArchivoAsync(objeto),
                VerificarSiempre = fuente.VerificarSiempre, Preservar = fuente.Preservar,
            });
        }
        return objetos;
    }

    private async Task<PaqueteInstalacion> PaqueteAsync(string id, IReadOnlyList<ArchivoFuente> fuentes)
    {
        // Equal contents appear once, e.g. a.dat and b.dat become one object, and TamanoLogico
        // sums only the unique entries.
        var unicos = fuentes.DistinctBy(x => x.Sha256).ToList();
        var ruta = $"paquetes/{id}{FormatoPaqueteInstalacion.Extension}";
        var destino = Path.Combine(Carpeta, ruta);
        await FormatoPaqueteInstalacion.CrearAsync(unicos, destino);
        return new PaqueteInstalacion
        {
            Id = id, Ruta = ruta, TamanoComprimido = new FileInfo(destino).Length,
            Sha256 = await SeguridadCriptografica.Sha256ArchivoAsync(destino),
            TamanoLogico = unicos.Sum(x => x.Tamano), Objetos = unicos.Select(x => x.Sha256).ToList(),
        };
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _servidor.DisposeAsync();
        Directory.Delete(Temporal, recursive: true);
    }
}
