/*
 * Shared JSON settings and helpers: Web defaults with indented output and case-insensitive
 * property names, serialization to and from bytes, optional reading of a file, and replacing a
 * file through a temporary one.
 */
using System.Text.Json;

namespace PelriTra.Shared;

public static class JsonUpdater
{
    public static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static byte[] Serializar<T>(T valor) => JsonSerializer.SerializeToUtf8Bytes(valor, Opciones);

    /// <summary>
    /// A JSON null literal deserializes to null and is turned into InvalidDataException.
    /// </summary>
    public static T Deserializar<T>(ReadOnlySpan<byte> datos) where T : class
        => JsonSerializer.Deserialize<T>(datos, Opciones) ??
           throw new InvalidDataException("No se pudo leer " + typeof(T).Name + ".");

    public static async Task<T?> LeerOpcionalAsync<T>(string ruta, CancellationToken cancelacion = default) where T : class
    {
        // A missing file yields null; a file holding a JSON null also yields null.
        if (!File.Exists(ruta))
        {
            return null;
        }
        await using var flujo = File.OpenRead(ruta);
        return await JsonSerializer.DeserializeAsync<T>(flujo, Opciones, cancelacion);
    }

    public static async Task EscribirAtomicoAsync<T>(
        string ruta, T valor, CancellationToken cancelacion = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        // The target is only replaced after the new content has been completely written to the
        // temporary file.
        var temporal = ruta + ".tmp";
        await File.WriteAllBytesAsync(temporal, Serializar(valor), cancelacion);
        File.Move(temporal, ruta, overwrite: true);
    }
}
