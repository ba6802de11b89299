/*
 * Immutable models for a publishing analysis: a client variant by language and root, a summary
 * with the new build, common files, per-language file lists and totals, and each source file with
 * its relative path, size, SHA-256 and flags.
 */
namespace PelriTra.Shared;

public sealed record VarianteCliente(string Idioma, string RutaRaiz);

public sealed class ResumenAnalisis
{
    public required long NuevaBuild { get; init; }
    public required IReadOnlyList<string> Idiomas { get; init; }
    public required IReadOnlyList<ArchivoFuente> Comun { get; init; }
    public required IReadOnlyDictionary<string, IReadOnlyList<ArchivoFuente>> PaquetesIdioma { get; init; }
    public required int ArchivosTotalesLogicos { get; init; }
    public required int ObjetosUnicos { get; init; }
    public required long BytesSinComprimir { get; init; }
}

public sealed class ArchivoFuente
{
    /// <summary>
    /// Excluded from JSON serialization, so only the relative path, size, hash and flags are
    /// written out.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public required string RutaFisica { get; init; }
    public required string RutaRelativa { get; init; }
    public required long Tamano { get; init; }
    public required string Sha256 { get; init; }
    public bool VerificarSiempre { get; init; }
    public bool Preservar { get; init; }
}
