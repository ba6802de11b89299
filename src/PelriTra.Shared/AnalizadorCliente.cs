/*
 * Scans one or more client folders, one per language, hashes every kept file in parallel and
 * splits the results into files shared by all languages and files specific to each one.
 * AnalizarAsync first checks its input and collects candidate paths, then hashes them and groups
 * the results by language. It then compares each relative path across every variant to build the
 * summary. DebeIgnorarse filters out screenshots, logs and temporary files before any hashing
 * happens. The two static sets only tag files, as preserved or always verified; they never exclude
 * a file.
 */
using System.Collections.Concurrent;

namespace PelriTra.Shared;

public sealed class AnalizadorCliente {
    /// <summary>
    /// Keys are compared case-insensitively against the '/'-separated relative path, so
    /// "SYSTEM/option.ini" also matches; a file listed here is marked Preservar but is still hashed
    /// and packaged like any other.
    /// </summary>
    private static readonly HashSet<string> ArchivosPreservados = new(StringComparer.OrdinalIgnoreCase) {
        "system/Option.ini", "system/WindowsInfo.ini", "system/User.ini", "system/chatfilter.ini"
    };

    /// <summary>
    /// Paths here get VerificarSiempre set; like the preserved set, they only need to match a
    /// relative path in the forward-slash form that DebeIgnorarse also relies on.
    /// </summary>
    private static readonly HashSet<string> ArchivosCriticos = new(StringComparer.OrdinalIgnoreCase) {
        "system/l2.exe",
        "system/L2.bin",
        "system/dsetup.dll",
        "system/Core.dll",
        "system/Engine.dll",
        "system/Interface.u",
        "system/Interface.xdat",
        "system/l2.ini"
    };

    public async Task<ResumenAnalisis> AnalizarAsync(
        IReadOnlyList<VarianteCliente> variantes,
        long nuevaBuild,
        IProgress<ProgresoActualizacion>? progreso = null,
        CancellationToken cancelacion = default)
    {
        // An empty list is rejected up front; without this check the later steps would return an
        // empty summary with no common files.
        if (variantes.Count == 0) {
            throw new InvalidOperationException("Debe existir al menos una variante real del cliente.");
        }

        var idiomas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var variante in variantes) {
            // Add runs first, so a duplicate code fails even when it differs only in case, such as
            // "EN" and "en", because the set ignores case.
            if (!idiomas.Add(variante.Idioma) || string.IsNullOrWhiteSpace(variante.Idioma)) {
                throw new InvalidOperationException("Los codigos de idioma deben ser unicos y no estar vacios.");
            }

            if (!Directory.Exists(variante.RutaRaiz)) {
                throw new DirectoryNotFoundException(variante.RutaRaiz);
            }
        }

        var archivosPorVariante = new Dictionary<string, Dictionary<string, ArchivoFuente>>(StringComparer.OrdinalIgnoreCase);

        // Recolectar todos los candidatos
        var candidatos = new List<(VarianteCliente variante, string ruta, string relativa)>();
        foreach (var variante in variantes) {
            string raiz = Path.GetFullPath(variante.RutaRaiz);
            foreach (var ruta in Directory.EnumerateFiles(raiz, "*", SearchOption.AllDirectories)) {
                // Relative paths become the keys that are compared across variants, so
                // "system/l2.ini" under two different roots is treated as the same logical file.
                string relativa = RutasSeguras.AFormatoManifesto(Path.GetRelativePath(raiz, ruta));
                if (!DebeIgnorarse(relativa)) {
                    candidatos.Add((variante, ruta, relativa));
                }
            }
        }

        // Procesar en paralelo limitado
        int terminados = 0;
        var resultados = new ConcurrentBag<(string idioma, ArchivoFuente archivo)>();
        // Hash tasks are cached by physical path, so a file reached through two variants that
        // share a root is read once. Lazy ensures that only the stored entry's task runs when two
        // workers race on GetOrAdd.
        var hashes = new ConcurrentDictionary<string, Lazy<Task<string>>>(StringComparer.OrdinalIgnoreCase);

        await Parallel.ForEachAsync(
            candidatos,
            new ParallelOptions {
                CancellationToken = cancelacion,
                MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2)
            },
            async (candidato, ct) =>
            {
                var info = new FileInfo(candidato.ruta);
                string hash = await hashes.GetOrAdd(
                    candidato.ruta,
                    ruta => new Lazy<Task<string>>(() => SeguridadCriptografica.Sha256ArchivoAsync(ruta, ct))).Value;
                var individual = new ArchivoFuente {
                    RutaFisica = candidato.ruta,
                    RutaRelativa = candidato.relativa,
                    Tamano = info.Length,
                    Sha256 = hash,
                    Preservar = ArchivosPreservados.Contains(candidato.relativa),
                    VerificarSiempre = ArchivosCriticos.Contains(candidato.relativa)
                };

                resultados.Add((candidato.variante.Idioma, individual));
                // The counter is incremented atomically because workers finish in any order.
                // Reports may therefore arrive with counts out of sequence, but the final count
                // equals candidatos.Count.
                int actual = Interlocked.Increment(ref terminados);
                progreso?.Report(new ProgresoActualizacion("Analizando cliente", actual, candidatos.Count, 0, 0, candidato.relativa));
            });

        // Every variant gets a dictionary even if it produced no files, because the loop below
        // indexes archivosPorVariante[v.Idioma] directly and would throw for a missing key.
        foreach (var variante in variantes) {
            archivosPorVariante[variante.Idioma] = new Dictionary<string, ArchivoFuente>(StringComparer.OrdinalIgnoreCase);
        }

        foreach (var (idioma, individual) in resultados) {
            // Keys ignore case, so two files in one variant whose paths differ only in case
            // collapse into one entry, and whichever comes last out of the bag wins.
            archivosPorVariante[idioma][individual.RutaRelativa] = individual;
        }

        var rutas = archivosPorVariante.Values
            .SelectMany(x => x.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        var comun = new List<ArchivoFuente>();
        var paquetes = variantes.ToDictionary(
            x => x.Idioma,
            _ => new List<ArchivoFuente>(),
            StringComparer.OrdinalIgnoreCase);

        // Sorting makes the order of Comun and each package independent of the order in which the
        // parallel hashing finished.
        foreach (var ruta in rutas.Order(StringComparer.OrdinalIgnoreCase)) {
            var encontrados = variantes.Select(v => archivosPorVariante[v.Idioma].GetValueOrDefault(ruta)).ToArray();
            // A path is common only if every variant has it and all hashes match. For example,
            // with three languages where a file exists in two with equal hashes, it is not common
            // and goes into both of those packages.
            if (encontrados.All(x => x is not null) && encontrados.Select(x => x!.Sha256).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1) {
                comun.Add(encontrados[0]!);
            } else {
                foreach (var variante in variantes) {
                    if (archivosPorVariante[variante.Idioma].TryGetValue(ruta, out var especifico)) {
                        paquetes[variante.Idioma].Add(especifico);
                    }
                }
            }
        }

        // Both this count and BytesSinComprimir deduplicate by hash across all languages, so an
        // identical 10 MB file in three variants adds 10 MB once; ArchivosTotalesLogicos still
        // counts each logical entry.
        int objetosUnicos = resultados.Select(x => x.archivo.Sha256).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        return new ResumenAnalisis {
            NuevaBuild = nuevaBuild,
            Idiomas = [.. variantes.Select(x => x.Idioma.ToLowerInvariant()).Order()],
            Comun = comun,
            PaquetesIdioma = paquetes.ToDictionary(x => x.Key, x => (IReadOnlyList<ArchivoFuente>)x.Value, StringComparer.OrdinalIgnoreCase),
            ArchivosTotalesLogicos = comun.Count + paquetes.Values.Sum(x => x.Count),
            ObjetosUnicos = objetosUnicos,
            BytesSinComprimir = resultados.GroupBy(x => x.archivo.Sha256, StringComparer.OrdinalIgnoreCase)
                .Sum(x => x.First().archivo.Tamano)
        };
    }

    /// <summary>
    /// Checks whole path segments first, so "system/logs/a.txt" is ignored but "system/login.dat"
    /// is not; it then checks the suffix, so "Patch.TMP" is ignored too.
    /// </summary>
    private static bool DebeIgnorarse(string ruta) {
        var partes = ruta.Split('/');
        if (partes.Any(x => x.Equals("screenshots", StringComparison.OrdinalIgnoreCase)
            || x.Equals("screenshot", StringComparison.OrdinalIgnoreCase)
            || x.Equals("logs", StringComparison.OrdinalIgnoreCase)
            || x.Equals("log", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return ruta.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
            || ruta.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            || ruta.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
            || ruta.EndsWith(".part", StringComparison.OrdinalIgnoreCase);
    }
}
