/*
 * Creates a Windows desktop shortcut to PelriTra.exe only once for each value of
 * VersionAccesoDirecto. A marker file in launcher-data records that value. The embedded icon is
 * copied to disk first. The shortcut is then built through the WScript.Shell COM object, using
 * late-bound reflection calls. The method returns true when the marker already matches or the
 * shortcut is saved. It returns false on non-Windows systems, when the executable is missing, or
 * on any exception, and the COM objects are released in every case.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace PelriTra.Shared;

public static class AccesoDirectoWindows
{
    /// <summary>
    /// Written into the marker after a successful save; a marker holding any other text causes the
    /// shortcut to be recreated.
    /// </summary>
    private const string VersionAccesoDirecto = "3";
    private const string RecursoIcono = "PelriTra.Shared.PelriTra.ico";

    public static bool AsegurarCreadoUnaVez(string raiz)
    {
        if (!OperatingSystem.IsWindows())
            return false;

        var carpetaEstado = Path.Combine(raiz, "launcher-data");
        var marcador = Path.Combine(carpetaEstado, "desktop-shortcut-created");
        // Trim lets a marker with a trailing newline still count as a match.
        if (File.Exists(marcador) && File.ReadAllText(marcador).Trim() == VersionAccesoDirecto)
            return true;

        var ejecutable = Path.Combine(raiz, "PelriTra.exe");
        // Returning without writing the marker means a later call tries again once the executable
        // exists.
        if (!File.Exists(ejecutable))
            return false;

        object? shell = null;
        object? shortcut = null;
        try
        {
            var escritorio = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var atajo = Path.Combine(escritorio, "PelriTra.lnk");
            var icono = Path.Combine(carpetaEstado, "PelriTra.ico");
            // The folder must exist before the icon is copied here and before the marker is
            // written below.
            Directory.CreateDirectory(carpetaEstado);
            // The name must match the manifest resource name exactly; a null stream is turned into
            // an exception that the catch converts to false.
            using (Stream origen = typeof(AccesoDirectoWindows).Assembly.GetManifestResourceStream(RecursoIcono)
                ?? throw new InvalidOperationException("No se encontro el icono integrado de PelriTra."))
            using (var destino = new FileStream(icono, FileMode.Create, FileAccess.Write, FileShare.Read))
                origen.CopyTo(destino);

            var shellType = Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new PlatformNotSupportedException("Windows Script Host no esta disponible.");
            shell = Activator.CreateInstance(shellType)
                ?? throw new InvalidOperationException("No se pudo iniciar Windows Script Host.");
            // All members are reached through InvokeMember, so no COM interop assembly is
            // referenced.
            shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [atajo])
                ?? throw new InvalidOperationException("No se pudo crear el acceso directo.");

            var shortcutType = shortcut.GetType();
            shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, [ejecutable]);
            shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, [raiz]);
            // The ",0" suffix selects the first icon inside the .ico file.
            shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, [$"{icono},0"]);
            shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, ["PelriTra"]);
            shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            // The marker is written only after Save succeeds, so a failed attempt is retried on
            // the next call.
            File.WriteAllText(marcador, VersionAccesoDirecto);
            return true;
        }
        catch
        {
            // Every failure, including a missing resource or a COM error, is swallowed and
            // reported only as false.
            return false;
        }
        finally
        {
            // The shortcut is released before the shell that created it.
            LiberarCom(shortcut);
            LiberarCom(shell);
        }
    }

    private static void LiberarCom(object? instancia)
    {
        // The IsComObject check skips null and non-COM values; FinalReleaseComObject drops every
        // runtime-callable-wrapper reference at once.
        if (OperatingSystem.IsWindows() && instancia is not null && Marshal.IsComObject(instancia))
            Marshal.FinalReleaseComObject(instancia);
    }
}
