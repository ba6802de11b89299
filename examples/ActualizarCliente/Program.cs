using PelriTra.Shared;

// Plays the launcher's part: reads a signed channel and its manifest, then installs, updates or
// repairs the client under <raiz>.
if (args.Length < 5)
{
    Console.Error.WriteLine("Uso: ActualizarCliente <urlBase> <clavePublicaBase64> <canal> <raiz> <idioma> [--reparar]");
    return 2;
}

var (urlBase, clavePublica, nombreCanal, raiz, idioma) = (args[0], args[1], args[2], args[3], args[4]);
var reparar = args.Skip(5).Contains("--reparar");
try
{
    using var http = ClienteHttpUpdater.Crear();
    var cliente = new ClienteCanal(http, urlBase, Convert.FromBase64String(clavePublica));
    var carpetaEstado = Path.Combine(raiz, "launcher-data");
    var (canal, _) = await cliente.ObtenerCanalAsync(nombreCanal, Path.Combine(carpetaEstado, $"canal-{nombreCanal}.json"));
    var manifiesto = await cliente.ObtenerManifiestoAsync(canal, Path.Combine(carpetaEstado, "manifest.json"));
    var resultado = await new ActualizadorCliente(cliente, urlBase)
        .ActualizarAsync(raiz, manifiesto, idioma, reparar, new ProgresoConsola());
    Console.WriteLine($"Build {resultado.Estado.Build}: {resultado.Descargados} descargados, "
        + $"{resultado.Eliminados} eliminados, {resultado.BytesDescargados} bytes.");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

/// <summary>
/// Prints each report as it comes; Progress&lt;T&gt; would post them later, out of order.
/// </summary>
sealed class ProgresoConsola : IProgress<ProgresoActualizacion>
{
    public void Report(ProgresoActualizacion p) =>
        Console.WriteLine($"{p.Estado}: {p.ArchivosCompletados}/{p.ArchivosTotales}, "
            + $"{p.BytesCompletados}/{p.BytesTotales} bytes {p.ArchivoActual}");
}
