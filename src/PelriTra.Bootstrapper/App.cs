/*
 * Prepares a local install of PelriTra and hands control to its launcher. When the window loads,
 * it can first wait for a given process to exit. It then creates the install root and its launcher
 * folders, copies its own exe into the root and reads the channel publication through
 * ClienteCanal. It downloads and hash-checks the launcher only when the local copy differs, starts
 * it with the root and channel, and closes. Any exception instead leaves the window open with the
 * error shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using PelriTra.Shared;

namespace PelriTra.Bootstrapper;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The raw command-line arguments go to the window, which reads the --esperar-pid and
        // --canal flags from them.
        var window = new MainWindow(e.Args);
        MainWindow = window;
        window.Show();
    }
}

public partial class MainWindow : Window
{
    private const string UrlUpdater = "https://pelritra.example/updater";
    private const string CanalPredeterminado = "stable";

    private readonly string[] _argumentos;

    public MainWindow(string[] argumentos)
    {
        InitializeComponent();
        _argumentos = argumentos;
        // Preparation starts only once the window is loaded, so the status text set along the way
        // is visible; PrepararAsync catches its own exceptions, so none escape this handler.
        Loaded += async (_, _) => await PrepararAsync();
    }

    private async Task PrepararAsync()
    {
        try
        {
            if (LeerArgumentoEntero("--esperar-pid") is { } pid)
            {
                CambiarEstado("Esperando a que se cierre el launcher anterior...");
                try
                {
                    using var proceso = Process.GetProcessById(pid);
                    // GetProcessById throws ArgumentException when no process has that id, so a
                    // process that has already exited is skipped and setup continues.
                    await proceso.WaitForExitAsync();
                }
                catch (ArgumentException) { }
            }

            var canal = LeerArgumento("--canal") ?? CanalPredeterminado;
            var raiz = ObtenerRaizInstalacion();
            Directory.CreateDirectory(raiz);
            Directory.CreateDirectory(Path.Combine(raiz, "launcher"));
            Directory.CreateDirectory(Path.Combine(raiz, "launcher-data"));

            await InstalarCopiaBootstrapperAsync(raiz);

            CambiarEstado("Comprobando el launcher...");
            using var http = ClienteHttpUpdater.Crear(TimeSpan.FromMinutes(10));
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PelriTraBootstrapper/1.0");
            var cliente = new ClienteCanal(http, UrlUpdater, ClavePublicaPublicacion.Obtener());
            // With no --canal flag the channel is stable, so the local file is
            // launcher-data\canal-stable.json; the second value of the result is discarded.
            var (publicacion, _) = await cliente.ObtenerCanalAsync(
                canal,
                Path.Combine(raiz, "launcher-data", $"canal-{canal}.json"));

            var rutaLauncher = Path.Combine(raiz, "launcher", "PelriTraLauncher.exe");
            if (await RequiereLauncherAsync(rutaLauncher, publicacion.Launcher))
            {
                CambiarEstado($"Instalando launcher {publicacion.Launcher.Version}...");
                // The download goes to a .nuevo file first, so an existing launcher stays
                // untouched unless the new file's SHA-256 matches the publication.
                var temporal = rutaLauncher + ".nuevo";
                await cliente.DescargarReanudableAsync(publicacion.Launcher.Ruta, temporal);
                if (!string.Equals(await SeguridadCriptografica.Sha256ArchivoAsync(temporal), publicacion.Launcher.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temporal);
                    throw new InvalidDataException("El launcher descargado no supera la verificacion de seguridad.");
                }
                File.Move(temporal, rutaLauncher, overwrite: true);
            }

            CambiarEstado("Abriendo PelriTra...");
            Process.Start(new ProcessStartInfo
            {
                FileName = rutaLauncher,
                Arguments = $"--root {EntreComillas(raiz)} --canal {EntreComillas(canal)}",
                WorkingDirectory = raiz,
                UseShellExecute = true
            });
            Close();
        }
        catch (Exception ex)
        {
            Progreso.IsIndeterminate = false;
            Progreso.Value = 0;
            TextoEstado.Text = $"No se pudo preparar PelriTra.\n{ex.Message}";
        }
    }

    private static async Task<bool> RequiereLauncherAsync(string ruta, ArtefactoLauncher launcher)
    {
        // A missing file or a size mismatch settles the answer without reading the file; the hash
        // is computed only when sizes agree.
        if (!File.Exists(ruta) || new FileInfo(ruta).Length != launcher.Tamano) return true;
        return !string.Equals(await SeguridadCriptografica.Sha256ArchivoAsync(ruta), launcher.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static string ObtenerRaizInstalacion()
    {
        // The exe's own path is preferred; the base-directory path, then the current directory,
        // are fallbacks when a value is null.
        var carpetaBootstrapper = Path.GetDirectoryName(
            Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "PelriTra.exe"))
            ?? Environment.CurrentDirectory;

        // If the exe sits in a folder named PelriTra, that folder is the root. Otherwise a
        // subfolder is used, so C:\Games\PelriTra.exe gives C:\Games\PelriTra.
        return string.Equals(Path.GetFileName(carpetaBootstrapper), "PelriTra", StringComparison.OrdinalIgnoreCase)
            ? carpetaBootstrapper
            : Path.Combine(carpetaBootstrapper, "PelriTra");
    }

    private static async Task InstalarCopiaBootstrapperAsync(string raiz)
    {
        var origen = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "PelriTra.exe");
        var destino = Path.Combine(raiz, "PelriTra.exe");
        // Running from the root's own copy means there is nothing to copy.
        if (string.Equals(Path.GetFullPath(origen), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
            return;

        if (File.Exists(destino))
        {
            var origenHash = await SeguridadCriptografica.Sha256ArchivoAsync(origen);
            var destinoHash = await SeguridadCriptografica.Sha256ArchivoAsync(destino);
            // Matching hashes mean the installed copy is already current, so the copy is skipped.
            if (string.Equals(origenHash, destinoHash, StringComparison.OrdinalIgnoreCase))
                return;
        }

        var temporal = destino + ".nuevo";
        // Copying to a temporary name and then moving it means the destination is replaced only
        // after the copy finishes.
        File.Copy(origen, temporal, overwrite: true);
        File.Move(temporal, destino, overwrite: true);
    }

    private string? LeerArgumento(string nombre)
    {
        var i = Array.FindIndex(_argumentos, x => string.Equals(x, nombre, StringComparison.OrdinalIgnoreCase));
        // The first case-insensitive match wins; a flag that is the last argument has no value, so
        // ["--canal"] gives null while ["--canal", "beta"] gives "beta".
        if (i < 0 || i + 1 >= _argumentos.Length) return null;
        return _argumentos[i + 1];
    }

    private int? LeerArgumentoEntero(string nombre)
    {
        // A missing or non-numeric value gives null, so "--esperar-pid abc" skips waiting.
        return int.TryParse(LeerArgumento(nombre), out var valor) ? valor : null;
    }

    /// <summary>
    /// Wraps the value in quotes and backslash-escapes inner quotes, so a"b becomes "a\"b".
    /// </summary>
    private static string EntreComillas(string valor) => $"\"{valor.Replace("\"", "\\\"")}\"";

    private void CambiarEstado(string texto) => TextoEstado.Text = texto;
}
