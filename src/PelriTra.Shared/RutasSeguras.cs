/*
 * Checks relative paths from manifests and resolves them under an installation root. It rejects
 * rooted paths, paths with ".", ".." or empty segments, and paths that end up outside the root.
 */
namespace PelriTra.Shared;

/// <summary>Validación estricta de rutas recibidas del manifiesto y de archivos locales.</summary>
public static class RutasSeguras
{
    public static string NormalizarRelativa(string ruta)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ruta);
        // Forward slashes become the platform separator and leading separators are dropped, so
        // "/a/b" becomes "a/b". A doubled separator such as "a//b" leaves an empty segment and is
        // rejected.
        var normalizada = ruta.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(normalizada) ||
            normalizada.Split(Path.DirectorySeparatorChar)
                .Any(segmento => segmento is ".." or "." or ""))
        {
            throw new InvalidDataException($"Ruta no permitida en el manifiesto: {ruta}");
        }

        return normalizada;
    }

    public static string CombinarDentro(string raiz, string relativa)
    {
        // The trailing separator stops a sibling folder like "Game2" from passing the prefix test
        // for root "Game". The comparison ignores case.
        var baseCompleta = Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        var destino = Path.GetFullPath(Path.Combine(baseCompleta, NormalizarRelativa(relativa)));
        if (!destino.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"La ruta sale de la instalación: {relativa}");
        return destino;
    }

    public static string AFormatoManifesto(string relativa) =>
        NormalizarRelativa(relativa).Replace(Path.DirectorySeparatorChar, '/');
}
