/*
 * Brings an installation folder in line with a published manifest for one language.
 * ActualizarAsync merges the common files and the language files into one desired set keyed by
 * normalized path, then reads the previous state from launcher-data/installed.json. On a first
 * install with initial packages listed, it hands off to InstalarPaquetesAsync, which downloads
 * whole packages in parallel and extracts them. Otherwise it fetches only the files whose recorded
 * hash, size or content differ, verifies each file twice by SHA-256, and deletes files that are no
 * longer published. Both paths finish by writing installed.json with the desired hashes, and that
 * file drives the comparison on the next run.
 */
namespace PelriTra.Shared;

public sealed class ActualizadorCliente
{
    private readonly ClienteCanal _clienteCanal;
    private readonly string _urlBase;

    public ActualizadorCliente(ClienteCanal clienteCanal, string urlBase)
    {
        _clienteCanal = clienteCanal;
        _urlBase = urlBase.TrimEnd('/');
    }

    public async Task<ResultadoActualizacion> ActualizarAsync(
        string raizInstalacion,
        ManifiestoPublicacion manifiesto,
        string idioma,
        bool reparar,
        IProgress<ProgresoActualizacion>? progreso = null,
        CancellationToken cancelacion = default)
    {
        // The comparison ignores case, and the check runs before anything on disk is touched.
        if (!manifiesto.Idiomas.Contains(idioma, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException($"El idioma '{idioma}' no esta publicado.");

        var carpetaEstado = Path.Combine(raizInstalacion, "launcher-data");
        var cache = Path.Combine(carpetaEstado, "cache");
        var rutaEstado = Path.Combine(carpetaEstado, "installed.json");
        Directory.CreateDirectory(cache);

        // A missing state file yields an empty state, so no file counts as previously matching.
        var anterior = await JsonUpdater.LeerOpcionalAsync<EstadoInstalacion>(rutaEstado, cancelacion)
            ?? new EstadoInstalacion();

        var deseados = new Dictionary<string, ArchivoPublicacion>(StringComparer.OrdinalIgnoreCase);
        foreach (var archivo in manifiesto.Comun)
            deseados[RutasSeguras.AFormatoManifesto(archivo.Ruta)] = archivo;
        if (manifiesto.PaquetesIdioma.TryGetValue(idioma, out var especificos))
            foreach (var archivo in especificos)
                deseados[RutasSeguras.AFormatoManifesto(archivo.Ruta)] = archivo;

        // The first install is detected only by the absence of installed.json; reparar always
        // forces the per-file path, which verifies every file.
        var primeraInstalacion = !File.Exists(rutaEstado)
            && !reparar;
        var paquetes = ObtenerPaquetesIniciales(manifiesto, idioma);
        // If the manifest lists no initial packages, even a first install takes the per-file path.
        if (primeraInstalacion && paquetes.Count > 0)
            return await InstalarPaquetesAsync(raizInstalacion, cache, manifiesto, idioma,
                deseados, paquetes, progreso, cancelacion);

        var pendientes = new List<ArchivoPublicacion>();
        foreach (var (relativa, archivo) in deseados)
        {
            var destino = RutasSeguras.CombinarDentro(raizInstalacion, relativa);
            // Preserved files that already exist are never overwritten, but they stay in the
            // desired set and so are still recorded in the state.
            if (archivo.Preservar && File.Exists(destino))
                continue;

            var archivoCoincideConManifiesto = anterior.ArchivosGestionados.TryGetValue(relativa, out var hashAnterior)
                && string.Equals(hashAnterior, archivo.Sha256, StringComparison.OrdinalIgnoreCase);
            var informacion = new FileInfo(destino);
            // The costly hash runs only when something looks wrong: repair mode, VerificarSiempre,
            // a recorded hash different from the manifest, or a missing or wrong-sized file.
            if (reparar || archivo.VerificarSiempre || !archivoCoincideConManifiesto || !informacion.Exists
                || informacion.Length != archivo.Tamano)
            {
                if (informacion.Exists && informacion.Length == archivo.Tamano
                    && string.Equals(await SeguridadCriptografica.Sha256ArchivoAsync(destino, cancelacion),
                        archivo.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // El archivo ya es correcto. Se registra como gestionado.
                    continue;
                }
                pendientes.Add(archivo);
            }
        }

        // Progress is measured in compressed bytes, because those are the bytes transferred.
        var bytesTotales = pendientes.Sum(x => x.TamanoComprimido);
        long bytesDescargados = 0;
        var completados = 0;

        foreach (var archivo in pendientes)
        {
            cancelacion.ThrowIfCancellationRequested();
            var relativa = RutasSeguras.AFormatoManifesto(archivo.Ruta);
            progreso?.Report(new ProgresoActualizacion("Descargando", completados, pendientes.Count,
                bytesDescargados, bytesTotales, relativa));

            // Objects are stored under a two-character prefix folder; for example, object "ab12…"
            // maps to "objects/ab/ab12….br".
            var prefijo = archivo.Objeto[..2];
            var recurso = $"objects/{prefijo}/{archivo.Objeto}.br";
            // The partial file is named after the object, so a later run reuses the same path.
            var parcial = Path.Combine(cache, archivo.Objeto + ".br.part");
            await _clienteCanal.DescargarReanudableAsync(recurso, parcial, cancelacion);

            // The compressed bytes are verified before decompression, and a bad partial file is
            // deleted so the next attempt starts over.
            if (!string.Equals(await SeguridadCriptografica.Sha256ArchivoAsync(parcial, cancelacion),
                    archivo.Sha256Comprimido, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(parcial);
                throw new InvalidDataException($"La descarga de '{relativa}' esta dañada.");
            }

            var destino = RutasSeguras.CombinarDentro(raizInstalacion, relativa);
            // Decompression writes to a sibling temporary file that is verified and then moved
            // over the destination, so the destination is never left half written.
            var nuevo = destino + ".l2u-new";
            await CompresionObjetos.DescomprimirAsync(parcial, nuevo, cancelacion);
            if (!string.Equals(await SeguridadCriptografica.Sha256ArchivoAsync(nuevo, cancelacion),
                    archivo.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(nuevo);
                throw new InvalidDataException($"El archivo extraido '{relativa}' no supera la verificacion.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            // The partial file is removed only after the verified file is in place.
            File.Move(nuevo, destino, overwrite: true);
            File.Delete(parcial);
            bytesDescargados += archivo.TamanoComprimido;
            completados++;
        }

        var eliminados = 0;
        // Only paths recorded in the previous state are deleted, so files the updater never
        // managed are left alone.
        foreach (var relativa in anterior.ArchivosGestionados.Keys.Except(deseados.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var destino = RutasSeguras.CombinarDentro(raizInstalacion, relativa);
            if (File.Exists(destino))
            {
                File.Delete(destino);
                eliminados++;
            }
        }

        var nuevoEstado = new EstadoInstalacion
        {
            Build = manifiesto.Build,
            ManifestId = manifiesto.ManifestId,
            Idioma = idioma,
            ArchivosGestionados = deseados.ToDictionary(x => x.Key, x => x.Value.Sha256, StringComparer.OrdinalIgnoreCase),
        };
        // The state is written only after every download and deletion succeeds; an earlier
        // exception leaves the old state in place, and the next run compares again.
        await JsonUpdater.EscribirAtomicoAsync(rutaEstado, nuevoEstado, cancelacion);
        progreso?.Report(new ProgresoActualizacion("Cliente preparado", pendientes.Count,
            pendientes.Count, bytesTotales, bytesTotales, null));
        // The first value is true when any file was downloaded or deleted.
        return new ResultadoActualizacion(pendientes.Count > 0 || eliminados > 0,
            pendientes.Count, eliminados, bytesDescargados, nuevoEstado);
    }

    /// <summary>
    /// Common package ids come first, then language ids, with duplicates removed
    /// case-insensitively. An unknown id throws, and ToDictionary throws on duplicate package ids.
    /// </summary>
    private static IReadOnlyList<PaqueteInstalacion> ObtenerPaquetesIniciales(
        ManifiestoPublicacion manifiesto, string idioma)
    {
        var ids = new List<string>(manifiesto.PaquetesInstalacionComun);
        if (manifiesto.PaquetesInstalacionIdioma.TryGetValue(idioma, out var especificos))
            ids.AddRange(especificos);
        var porId = manifiesto.PaquetesInstalacion.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        return ids.Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(id => porId.TryGetValue(id, out var paquete)
                ? paquete
                : throw new InvalidDataException($"El manifiesto referencia el paquete desconocido {id}."))
            .ToArray();
    }

    private async Task<ResultadoActualizacion> InstalarPaquetesAsync(
        string raizInstalacion,
        string cache,
        ManifiestoPublicacion manifiesto,
        string idioma,
        IReadOnlyDictionary<string, ArchivoPublicacion> deseados,
        IReadOnlyList<PaqueteInstalacion> paquetes,
        IProgress<ProgresoActualizacion>? progreso,
        CancellationToken cancelacion)
    {
        // Several paths can share one content object, so the desired files are grouped by object
        // for the extractor.
        var porObjeto = deseados.Values
            .GroupBy(x => x.Objeto, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => (IReadOnlyList<ArchivoPublicacion>)x.ToArray(), StringComparer.OrdinalIgnoreCase);
        var cubiertos = paquetes.SelectMany(x => x.Objetos).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every desired object must belong to some package; otherwise the method aborts before
        // anything is downloaded.
        var faltantes = porObjeto.Keys.Where(x => !cubiertos.Contains(x)).ToArray();
        if (faltantes.Length > 0)
            throw new InvalidDataException($"Los paquetes iniciales no cubren {faltantes.Length} objetos del cliente.");

        var bytesTotales = paquetes.Sum(x => x.TamanoComprimido);
        long bytesCompletados = 0;
        long bytesRed = 0;
        // Partial files that are larger than their package are deleted, and smaller ones count
        // toward progress. For example, 40 MB already present from a 100 MB package means progress
        // starts at 40 MB.
        foreach (var paquete in paquetes)
        {
            var parcial = Path.Combine(cache, paquete.Id + ".l2pkg.part");
            if (!File.Exists(parcial))
                continue;
            var recibidos = new FileInfo(parcial).Length;
            if (recibidos > paquete.TamanoComprimido)
                File.Delete(parcial);
            else
                bytesCompletados += recibidos;
        }
        var paquetesCompletados = 0;
        progreso?.Report(new ProgresoActualizacion("Descargando instalacion", 0, paquetes.Count,
            bytesCompletados, bytesTotales, null));
        // At most four packages are downloaded or extracted at the same time.
        using var concurrencia = new SemaphoreSlim(4);
        await Task.WhenAll(paquetes.Select(async paquete =>
        {
            await concurrencia.WaitAsync(cancelacion);
            try
            {
                var parcial = Path.Combine(cache, paquete.Id + ".l2pkg.part");
                var recibidosAnteriores = File.Exists(parcial) ? new FileInfo(parcial).Length : 0;
                // A partial file already at full size skips the download and goes straight to
                // verification.
                if (recibidosAnteriores < paquete.TamanoComprimido)
                    await _clienteCanal.DescargarReanudableAsync(paquete.Ruta, parcial, cancelacion, recibidos =>
                    {
                        // Callbacks run on concurrent tasks, hence the interlocked updates.
                        // bytesRed counts only bytes received in this run, while bytesCompletados
                        // also includes bytes found beforehand.
                        Interlocked.Add(ref bytesRed, recibidos);
                        var actuales = Interlocked.Add(ref bytesCompletados, recibidos);
                        progreso?.Report(new ProgresoActualizacion("Descargando instalacion",
                            Volatile.Read(ref paquetesCompletados), paquetes.Count,
                            actuales, bytesTotales, paquete.Id));
                    });

                // Both length and hash must match. A failure deletes the partial file and throws;
                // Task.WhenAll rethrows the error, and no state is written.
                var longitudCorrecta = new FileInfo(parcial).Length == paquete.TamanoComprimido;
                if (!longitudCorrecta || !string.Equals(
                    await SeguridadCriptografica.Sha256ArchivoAsync(parcial, cancelacion),
                    paquete.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(parcial);
                    throw new InvalidDataException($"El paquete {paquete.Id} no supera la verificacion SHA-256.");
                }

                progreso?.Report(new ProgresoActualizacion("Verificando e instalando",
                    Volatile.Read(ref paquetesCompletados), paquetes.Count,
                    Volatile.Read(ref bytesCompletados), bytesTotales, paquete.Id));
                await FormatoPaqueteInstalacion.ExtraerAsync(parcial, raizInstalacion, porObjeto, cancelacion);
                File.Delete(parcial);
                var completados = Interlocked.Increment(ref paquetesCompletados);
                progreso?.Report(new ProgresoActualizacion("Verificando e instalando", completados,
                    paquetes.Count, Volatile.Read(ref bytesCompletados), bytesTotales, paquete.Id));
            }
            finally
            {
                concurrencia.Release();
            }
        }));

        // The state has the same shape as the per-file path's state, so later runs take the
        // per-file comparison.
        var estado = new EstadoInstalacion
        {
            Build = manifiesto.Build,
            ManifestId = manifiesto.ManifestId,
            Idioma = idioma,
            ArchivosGestionados = deseados.ToDictionary(x => x.Key, x => x.Value.Sha256, StringComparer.OrdinalIgnoreCase),
        };
        await JsonUpdater.EscribirAtomicoAsync(Path.Combine(raizInstalacion, "launcher-data", "installed.json"),
            estado, cancelacion);
        progreso?.Report(new ProgresoActualizacion("Cliente preparado", paquetes.Count,
            paquetes.Count, bytesTotales, bytesTotales, null));
        // Every desired file is counted as updated and none as deleted; the byte figure covers
        // network traffic only.
        return new ResultadoActualizacion(true, deseados.Count, 0, bytesRed, estado);
    }
}
