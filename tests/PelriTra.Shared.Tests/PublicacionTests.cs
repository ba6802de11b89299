/*
 * Checks the library's local rules without any server: splitting editions into common and
 * per-language files, rejecting a package with an unknown header, compression round trips,
 * signatures and hashes, the LauncherGuard ini writer, launcher session credentials, relative path
 * rules, atomic JSON state and the embedded icon. Each test gets its own temp folder, created when
 * xUnit builds the instance and deleted in Dispose.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelriTra.Shared.Tests;

/// <summary>
/// The publisher's side and the library's local rules, with no server.
/// </summary>
public sealed class PublicacionTests : IDisposable
{
    private readonly string _temporal = Directory.CreateTempSubdirectory("pelritra-").FullName;
    /// <summary>
    /// Sixty-four characters, the length of a SHA-256 hex id; the tests expect the lowercase form
    /// back.
    /// </summary>
    private static readonly string IdManifiesto = new('A', 64);

    public void Dispose() => Directory.Delete(_temporal, recursive: true);

    private string Escribir(string ruta, string contenido)
    {
        var completa = Path.Combine(_temporal, ruta);
        Directory.CreateDirectory(Path.GetDirectoryName(completa)!);
        File.WriteAllText(completa, contenido);
        return completa;
    }

    [Fact]
    public async Task AnalisisSeparaComunEIdiomas()
    {
        // Both trees are identical, so only the files written later or with per-language text can
        // differ.
        foreach (var idioma in new[] { "es", "en" })
        {
            Escribir($"{idioma}/comun.txt", "igual");
            Escribir($"{idioma}/distinto.txt", "propio " + idioma);
            Escribir($"{idioma}/system/Option.ini", "opciones");
            Escribir($"{idioma}/system/l2.exe", "exe");
            Escribir($"{idioma}/logs/hoy.txt", "log");
            Escribir($"{idioma}/screenshots/foto.bmp", "foto");
            Escribir($"{idioma}/cache.tmp", "tmp");
        }
        Escribir("es/solo-es.txt", "solo");
        VarianteCliente Variante(string idioma, string carpeta) => new(idioma, Path.Combine(_temporal, carpeta));
        var analizador = new AnalizadorCliente();

        var resumen = await analizador.AnalizarAsync([Variante("es", "es"), Variante("en", "en")], 5);
        // Identical logs, screenshots and .tmp files are left out of the common list altogether.
        Assert.Equal(["comun.txt", "system/l2.exe", "system/Option.ini"], resumen.Comun.Select(x => x.RutaRelativa));
        // solo-es.txt exists only in the "es" tree, so it goes to the "es" list alone.
        Assert.Equal(["distinto.txt", "solo-es.txt"], resumen.PaquetesIdioma["es"].Select(x => x.RutaRelativa));
        Assert.Equal(["distinto.txt"], resumen.PaquetesIdioma["en"].Select(x => x.RutaRelativa));
        Assert.True(resumen.Comun.Single(x => x.RutaRelativa == "system/Option.ini").Preservar);
        Assert.True(resumen.Comun.Single(x => x.RutaRelativa == "system/l2.exe").VerificarSiempre);

        // Language names clash ignoring case, so "ES" and "es" are refused together.
        await Assert.ThrowsAsync<InvalidOperationException>(() => analizador.AnalizarAsync([Variante("ES", "es"), Variante("es", "en")], 5));
        await Assert.ThrowsAsync<InvalidOperationException>(() => analizador.AnalizarAsync([Variante(" ", "es")], 5));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => analizador.AnalizarAsync([Variante("es", "falta")], 5));
    }

    [Fact]
    public async Task PaqueteConCabeceraDesconocidaSeRechaza()
    {
        var paquete = Path.Combine(_temporal, "malo.l2pkg");
        // A valid count of zero objects after the header.
        await CompresionObjetos.ComprimirAsync(Escribir("malo.txt", "L2XPKG01\0\0\0\0"), paquete);
        // The bytes are compressed like a real package, so decompression succeeds and the header
        // check is what has to refuse it.
        await Assert.ThrowsAsync<InvalidDataException>(() => FormatoPaqueteInstalacion.ExtraerAsync(
            paquete, _temporal, new Dictionary<string, IReadOnlyList<ArchivoPublicacion>>()));
    }

    [Fact]
    public async Task CompresionIdaYVuelta()
    {
        // The repeated text makes the compressed file surely smaller than the source.
        var origen = Escribir("objeto.txt", string.Concat(Enumerable.Repeat("contenido repetido ", 1000)));
        await CompresionObjetos.ComprimirAsync(origen, origen + ".br");
        await CompresionObjetos.DescomprimirAsync(origen + ".br", origen + ".vuelta");
        Assert.True(new FileInfo(origen + ".br").Length < new FileInfo(origen).Length);
        Assert.Equal(File.ReadAllBytes(origen), File.ReadAllBytes(origen + ".vuelta"));
    }

    [Fact]
    public async Task FirmaYHashes()
    {
        var (privada, publica) = SeguridadCriptografica.CrearParFirma();
        var datos = "canal"u8.ToArray();
        var firma = SeguridadCriptografica.Firmar(datos, privada);
        Assert.True(SeguridadCriptografica.Verificar(datos, firma, publica));
        Assert.False(SeguridadCriptografica.Verificar("otro"u8, firma, publica));
        // The embedded key imports, and does not verify the test's signature.
        Assert.False(SeguridadCriptografica.Verificar(datos, firma, ClavePublicaPublicacion.Obtener()));

        // Expected value computed directly with SHA256 and lowercased, for both the byte and file
        // overloads.
        var esperado = Convert.ToHexString(SHA256.HashData(datos)).ToLowerInvariant();
        Assert.Equal(esperado, SeguridadCriptografica.Sha256Hex(datos));
        Assert.Equal(esperado, await SeguridadCriptografica.Sha256ArchivoAsync(Escribir("datos.txt", "canal")));
    }

    [Fact]
    public void PoliticaLauncherGuardReemplazaOAnade()
    {
        // The key line has leading spaces and spaces around "="; the expected output keeps it in
        // place, while the missing AllowedManifests key is appended last, lowercased.
        var ruta = Escribir("guard.ini", "Otro=1\n  LauncherGuardMinBuild = 3\nFinal=2\n");
        PoliticaLauncherGuard.Escribir(ruta, 7, IdManifiesto);
        var lineas = File.ReadAllLines(ruta);
        Assert.Equal(["Otro=1", "LauncherGuardMinBuild = 7", "Final=2",
            "LauncherGuardAllowedManifests = " + IdManifiesto.ToLowerInvariant()], lineas);

        var duplicada = Escribir("doble.ini", "LauncherGuardMinBuild=1\nLauncherGuardMinBuild=2\n");
        // A key listed twice is refused.
        Assert.Throws<InvalidDataException>(() => PoliticaLauncherGuard.Escribir(duplicada, 7, IdManifiesto));
        // A 63-character id and a non-hex id are both refused.
        Assert.Throws<InvalidDataException>(() => PoliticaLauncherGuard.Escribir(ruta, 7, IdManifiesto[1..]));
        Assert.Throws<InvalidDataException>(() => PoliticaLauncherGuard.Escribir(ruta, 7, new string('z', 64)));
    }

    [Fact]
    public void CredencialDeSesionFirmaElTextoCanonico()
    {
        var secreto = new string('s', 32);
        // A fixed issue time lets the canonical text be rebuilt exactly below.
        var credencial = ProteccionSesionLauncher.Crear(42, IdManifiesto, secreto, DateTimeOffset.FromUnixTimeSeconds(1700000000));
        var canonico = ProteccionSesionLauncher.Canonico(42, IdManifiesto.ToLowerInvariant(), credencial.Sesion, 1700000000);
        // The expected response is HMAC-SHA256 keyed with the secret over the canonical text, in
        // lowercase hex.
        var esperada = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secreto), Encoding.UTF8.GetBytes(canonico));
        Assert.Equal(Convert.ToHexString(esperada).ToLowerInvariant(), credencial.Respuesta);
        Assert.Equal(
            ["--l2u-build", "42", "--l2u-manifest", IdManifiesto.ToLowerInvariant(), "--l2u-session", credencial.Sesion,
             "--l2u-issued", "1700000000", "--l2u-response", credencial.Respuesta],
            ProteccionSesionLauncher.CrearArgumentos(credencial).Split(' '));

        // A 31-character secret is refused, and so is a manifest id that is not a full hex hash.
        Assert.Throws<InvalidOperationException>(() => ProteccionSesionLauncher.Crear(42, IdManifiesto, secreto[1..]));
        Assert.Throws<InvalidDataException>(() => ProteccionSesionLauncher.Crear(42, "abc", secreto));
    }

    [Fact]
    public async Task RutasSegurasYEstadoJson()
    {
        Assert.Equal("a/b", RutasSeguras.AFormatoManifesto("/a/b"));
        // A ".." segment is refused, not resolved.
        Assert.Throws<InvalidDataException>(() => RutasSeguras.NormalizarRelativa("a/../b"));

        var estado = Path.Combine(_temporal, "launcher-data", "installed.json");
        Assert.Null(await JsonUpdater.LeerOpcionalAsync<EstadoInstalacion>(estado));
        await JsonUpdater.EscribirAtomicoAsync(estado, new EstadoInstalacion { Build = 9, Idioma = "es" });
        Assert.Equal(9, (await JsonUpdater.LeerOpcionalAsync<EstadoInstalacion>(estado))!.Build);
        // After the atomic write, no ".tmp" file remains beside the state file.
        Assert.False(File.Exists(estado + ".tmp"));
    }

    [Fact]
    public void AccesoDirectoLlevaElIconoIntegrado()
    {
        using var icono = typeof(AccesoDirectoWindows).Assembly.GetManifestResourceStream("PelriTra.Shared.PelriTra.ico");
        Assert.NotNull(icono);
        // Off Windows, the shortcut call reports that nothing was created.
        if (!OperatingSystem.IsWindows())
            Assert.False(AccesoDirectoWindows.AsegurarCreadoUnaVez(_temporal));
    }
}
