namespace PelriTra.Shared;

public sealed class ArtefactoLauncher
{
    public required string Version { get; init; }
    public required string Ruta { get; init; }
    public required string Sha256 { get; init; }
    public required long Tamano { get; init; }
}

/// <summary>
/// Points a channel at one build's manifest by path and SHA-256. Launcher is required, while
/// Bootstrapper may be null.
/// </summary>
public sealed class CanalPublicacion
{
    public int Esquema { get; init; } = 1;
    public required string Canal { get; init; }
    public required long Build { get; init; }
    public required string ManifiestoRuta { get; init; }
    public required string ManifiestoSha256 { get; init; }
    public required string FirmaManifiestoRuta { get; init; }
    public required ArtefactoLauncher Launcher { get; init; }
    public ArtefactoLauncher? Bootstrapper { get; init; }
    public required DateTimeOffset ActivadoUtc { get; init; }
}
