/*
 * Launcher state types: user settings (interface language, optional game language, autostart), the
 * record of what is installed (build, manifest id, language, managed files), a progress snapshot
 * for updates, and a session credential tied to a build and manifest.
 */
namespace PelriTra.Shared;

public sealed class ConfiguracionLauncher
{
    public string IdiomaInterfaz { get; set; } = "es";
    public string? Idioma { get; set; }
    public bool InicioAutomatico { get; set; } = true;
}

public sealed class EstadoInstalacion
{
    public long Build { get; set; }
    public string ManifestId { get; set; } = string.Empty;
    public string Idioma { get; set; } = string.Empty;
    /// <summary>
    /// The ignore-case comparer belongs to this initial dictionary; assigning another through the
    /// setter replaces it along with its comparer.
    /// </summary>
    public Dictionary<string, string> ArchivosGestionados { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed record ProgresoActualizacion(
    string Estado,
    int ArchivosCompletados,
    int ArchivosTotales,
    long BytesCompletados,
    long BytesTotales,
    string? ArchivoActual = null);

public sealed record CredencialSesionLauncher(
    long Build,
    string ManifestId,
    string Sesion,
    long EmitidaUnix,
    string Respuesta);
