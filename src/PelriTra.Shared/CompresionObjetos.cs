/*
 * Compresses and decompresses whole files with Brotli, stream to stream, creating the destination
 * folder and overwriting any existing destination.
 */
using System.IO.Compression;

namespace PelriTra.Shared;

public static class CompresionObjetos {
    public const string Extension = ".br";

    public static async Task ComprimirAsync(string origen, string destino, CancellationToken cancelacion = default) {
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        await using var entrada = new FileStream(origen, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        await using var salida = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true);
        // This is declared after the output file, so it is disposed first and writes its final
        // compressed block before the file closes.
        await using var brotli = new BrotliStream(salida, CompressionLevel.Optimal, leaveOpen: false);
        await entrada.CopyToAsync(brotli, 1024 * 1024, cancelacion);
    }

    public static async Task DescomprimirAsync(string origen, string destino, CancellationToken cancelacion = default) {
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        await using var entrada = new FileStream(origen, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        await using var brotli = new BrotliStream(entrada, CompressionMode.Decompress, leaveOpen: false);
        // The source is opened first, so a missing source throws before any destination file is
        // created, though the folder may already exist.
        await using var salida = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true);
        await brotli.CopyToAsync(salida, 1024 * 1024, cancelacion);
    }
}
