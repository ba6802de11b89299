/*
 * Rewrites a KEY=VALUE policy file so it has exactly one LauncherGuardMinBuild line and one
 * LauncherGuardAllowedManifests line, after checking the inputs. The new text goes into a
 * temporary file that then replaces the original.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PelriTra.Shared;

/// <summary>
/// Actualiza el archivo KEY=VALUE que lee el updater antes de lanzar PELRITRA.exe.
/// </summary>
public static class PoliticaLauncherGuard
{
    public static void Escribir(string ruta, long build, string manifestId)
    {
        // The manifest id must be exactly 64 hex digits in either case, and it is stored
        // lowercased.
        if (build < 0 || manifestId.Length != 64 || !manifestId.All(Uri.IsHexDigit))
            throw new InvalidDataException("La política Launcher Guard no es válida.");

        var contenido = File.ReadAllText(ruta);
        contenido = ActualizarPropiedadUnica(
            contenido, "LauncherGuardMinBuild", build.ToString(CultureInfo.InvariantCulture));
        contenido = ActualizarPropiedadUnica(contenido, "LauncherGuardAllowedManifests", manifestId.ToLowerInvariant());
        // The original is replaced only after the full text has been written to this uniquely
        // named sibling, and finally removes the temporary file if the move did not happen.
        var temporal = ruta + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporal, contenido, new System.Text.UTF8Encoding(false));
            File.Move(temporal, ruta, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporal)) File.Delete(temporal);
        }
    }

    private static string ActualizarPropiedadUnica(string contenido, string clave, string valor)
    {
        // Multiline pattern for a whole line with the key, optional spaces or tabs, then '='. Two
        // or more matches throw. With none, "key = value" is appended after trailing whitespace is
        // trimmed.
        var patron = $@"(?m)^[ \t]*{Regex.Escape(clave)}[ \t]*=.*$";
        var coincidentes = Regex.Matches(contenido, patron);
        if (coincidentes.Count > 1)
            throw new InvalidDataException($"La política contiene más de una propiedad {clave}.");
        var nueva = $"{clave} = {valor}";
        return coincidentes.Count == 1
            ? Regex.Replace(contenido, patron, nueva)
            : contenido.TrimEnd() + Environment.NewLine + nueva + Environment.NewLine;
    }
}
