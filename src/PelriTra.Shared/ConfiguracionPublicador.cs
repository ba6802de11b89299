/*
 * Holds mutable publishing settings with defaults: an SFTP target (port 22 unless changed) with
 * user, remote folder and key file path, plus the client variants, the launcher, bootstrapper and
 * Launcher Guard policy paths, and the launcher version.
 */
namespace PelriTra.Shared;

public sealed class ConfiguracionPublicador
{
    public string UrlPublica { get; set; } = "https://launcher.example/updater";

    // SFTP/OpenSSH, nunca FTP simple.
    public string HostSftp { get; set; } = string.Empty;
    public int PuertoSftp { get; set; } = 22;
    public string UsuarioSftp { get; set; } = string.Empty;
    public string RutaRemota { get; set; } = "/updater";
    public string RutaClaveSftp { get; set; } = string.Empty;

    /// <summary>
    /// Starts empty; each entry pairs a language with the root folder of that client copy.
    /// </summary>
    public List<VarianteCliente> Variantes { get; set; } = [];
    public string RutaLauncher { get; set; } = string.Empty;
    public string RutaBootstrapper { get; set; } = string.Empty;
    public string RutaPoliticaLauncherGuard { get; set; } = string.Empty;
    public string VersionLauncher { get; set; } = "1.0.0";
}
