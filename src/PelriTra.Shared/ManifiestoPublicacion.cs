/*
 * Data model of a published build. ManifiestoPublicacion lists the common files, the per-language
 * file sets and the install packages, plus the package references that cover common and
 * per-language content. ArchivoPublicacion describes one installed file with its size, hashes and
 * compressed object, and PaqueteInstalacion describes one package file.
 */
namespace PelriTra.Shared;

public sealed class ArchivoPublicacion
{
    public required string Ruta { get; init; }
    /// <summary>
    /// ExtraerAsync rejects a package entry whose declared size differs from this value.
    /// </summary>
    public required long Tamano { get; init; }
    public required string Sha256 { get; init; }
    public required string Objeto { get; init; }
    public required long TamanoComprimido { get; init; }
    public required string Sha256Comprimido { get; init; }
    public bool VerificarSiempre { get; init; }
    public bool Preservar { get; init; }
}

public sealed class ManifiestoPublicacion
{
    public int Esquema { get; init; } = 1;
    public required long Build { get; init; }
    public required string ManifestId { get; init; }
    public required DateTimeOffset CreadoUtc { get; init; }
    /// <summary>
    /// Default used when a manifest leaves the executable unset.
    /// </summary>
    public string EjecutableJuego { get; init; } = @"system\l2.exe";
    public string ArgumentosJuego { get; init; } = string.Empty;
    public required IReadOnlyList<string> Idiomas { get; init; }
    public required IReadOnlyList<ArchivoPublicacion> Comun { get; init; }
    /// <summary>
    /// Language keys are matched ignoring case, also in a manifest read from JSON.
    /// </summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<ArchivoPublicacion>> PaquetesIdioma { get; init =>
        field = new Dictionary<string, IReadOnlyList<ArchivoPublicacion>>(value, StringComparer.OrdinalIgnoreCase); }
    public IReadOnlyList<PaqueteInstalacion> PaquetesInstalacion { get; init; } =
        Array.Empty<PaqueteInstalacion>();
    public IReadOnlyList<string> PaquetesInstalacionComun { get; init; } = Array.Empty<string>();
    /// <summary>
    /// As with PaquetesIdioma, an assigned dictionary is copied with an ignore-case comparer, so
    /// later changes to the caller's dictionary are not seen, and keys differing only in case make
    /// the copy throw ArgumentException. Without an assignment, the default empty dictionary
    /// already ignores case.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> PaquetesInstalacionIdioma { get; init =>
        field = new Dictionary<string, IReadOnlyList<string>>(value, StringComparer.OrdinalIgnoreCase); } =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
}

public sealed class PaqueteInstalacion
{
    public required string Id { get; init; }
    public required string Ruta { get; init; }
    public required long TamanoComprimido { get; init; }
    public required string Sha256 { get; init; }
    public required long TamanoLogico { get; init; }
    public required IReadOnlyList<string> Objetos { get; init; }
}
