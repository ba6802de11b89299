/*
 * Packs files into a Brotli-compressed package and unpacks them into an install directory. Inside
 * the compressed stream the layout is an 8-byte header, a 4-byte entry count, then for each entry
 * a 32-byte raw SHA-256, an 8-byte size and that many content bytes. CrearAsync writes this layout
 * and ExtraerAsync reads it back in the same order through paired helpers. Nothing marks where an
 * entry ends except its size, so both sides must stay in step.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace PelriTra.Shared;

public static class FormatoPaqueteInstalacion
{
    public const string Extension = ".l2pkg";
    private static readonly byte[] Cabecera = "L2UPKG01"u8.ToArray();

    public static async Task CrearAsync(
        IReadOnlyList<ArchivoFuente> fuentes,
        string destino,
        CancellationToken cancelacion = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        var temporal = destino + ".tmp";
        // Both streams are disposed before the move, so Brotli's final block is flushed into the
        // temporary file first; leaveOpen false makes disposing the Brotli stream also close the
        // file.
        await using (var salida = new FileStream(temporal, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
        await using (var brotli = new BrotliStream(salida, CompressionLevel.Optimal, leaveOpen: false))
        {
            await brotli.WriteAsync(Cabecera, cancelacion);
            // BitConverter uses the machine's byte order, the same order LeerEnteroAsync reads
            // back.
            await EscribirEnteroAsync(brotli, fuentes.Count, cancelacion);
            foreach (var fuente in fuentes)
            {
                cancelacion.ThrowIfCancellationRequested();
                // The hash must be 64 hex characters to yield 32 bytes; text that is not hex makes
                // FromHexString throw instead.
                var hashBytes = Convert.FromHexString(fuente.Sha256);
                if (hashBytes.Length != SHA256.HashSizeInBytes)
                {
                    throw new InvalidDataException("SHA-256 no valido para " + fuente.RutaRelativa + ".");
                }
                await brotli.WriteAsync(hashBytes, cancelacion);
                await EscribirLargoAsync(brotli, fuente.Tamano, cancelacion);
                // Content is copied whole right after its size field; the reader takes exactly the
                // declared size, so the two must agree.
                await using var entrada = new FileStream(
                    fuente.RutaFisica, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
                await entrada.CopyToAsync(brotli, 1024 * 1024, cancelacion);
            }
        }
        // The package only appears at its final path once fully written, replacing any earlier
        // one.
        File.Move(temporal, destino, overwrite: true);
    }

    public static async Task<int> ExtraerAsync(
        string paquete,
        string raizInstalacion,
        IReadOnlyDictionary<string, IReadOnlyList<ArchivoPublicacion>> archivosPorObjeto,
        CancellationToken cancelacion = default)
    {
        await using var entrada = new FileStream(
            paquete, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        await using var brotli = new BrotliStream(entrada, CompressionMode.Decompress, leaveOpen: false);
        var cabecera = new byte[Cabecera.Length];
        await LeerExactoAsync(brotli, cabecera, cancelacion);
        if (!cabecera.AsSpan().SequenceEqual(Cabecera))
        {
            throw new InvalidDataException("El paquete de instalacion tiene una cabecera desconocida.");
        }
        var cantidad = await LeerEnteroAsync(brotli, cancelacion);
        // Rejects a corrupt count before looping; a count of zero returns 0.
        if (cantidad is < 0 or > 1_000_000)
        {
            throw new InvalidDataException("El paquete declara una cantidad de objetos no valida.");
        }
        var instalados = 0;
        var buffer = new byte[1024 * 1024];
        for (var indice = 0; indice < cantidad; indice++)
        {
            var hashBytes = new byte[SHA256.HashSizeInBytes];
            await LeerExactoAsync(brotli, hashBytes, cancelacion);
            // Lowercase hex, so archivosPorObjeto keys must be lowercase unless that dictionary
            // compares ignoring case.
            var hash = Convert.ToHexString(hashBytes).ToLowerInvariant();
            var tamano = await LeerLargoAsync(brotli, cancelacion);
            if (tamano < 0)
            {
                throw new InvalidDataException("El paquete declara un tamano de objeto no valido.");
            }
            // Unwanted entries are still read and discarded because the Brotli stream cannot seek;
            // skipping keeps the next entry's hash and size aligned.
            if (!archivosPorObjeto.TryGetValue(hash, out var destinos) || destinos.Count == 0)
            {
                await SaltarAsync(brotli, tamano, buffer, cancelacion);
                continue;
            }
            // Only the first destination is written from the stream and checked for size and hash;
            // the others are copied from it once it is in place.
            var principal = destinos[0];
            if (principal.Tamano != tamano)
            {
                throw new InvalidDataException("El objeto " + hash + " no coincide con el manifiesto.");
            }
            var destinoPrincipal = RutasSeguras.CombinarDentro(raizInstalacion, principal.Ruta);
            var temporal = destinoPrincipal + ".l2u-new";
            Directory.CreateDirectory(Path.GetDirectoryName(destinoPrincipal)!);
            await using (var salida = new FileStream(
                temporal, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
            {
                await CopiarExactoAsync(brotli, salida, tamano, buffer, cancelacion);
            }
            // On a mismatch the temporary file is removed and the existing destination stays
            // untouched.
            if (!string.Equals(await SeguridadCriptografica.Sha256ArchivoAsync(temporal, cancelacion), hash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(temporal);
                throw new InvalidDataException("El objeto " + hash + " del paquete no supera la verificacion.");
            }
            File.Move(temporal, destinoPrincipal, overwrite: true);
            instalados++;
            // Each copy counts as installed, so an object with three destinations adds 3 to the
            // result.
            foreach (var duplicado in destinos.Skip(1))
            {
                var destino = RutasSeguras.CombinarDentro(raizInstalacion, duplicado.Ruta);
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                File.Copy(destinoPrincipal, destino + ".l2u-new", overwrite: true);
                File.Move(destino + ".l2u-new", destino, overwrite: true);
                instalados++;
            }
        }
        return instalados;
    }

    private static async Task EscribirEnteroAsync(Stream salida, int valor, CancellationToken cancelacion)
        => await salida.WriteAsync(BitConverter.GetBytes(valor), cancelacion);
    private static async Task EscribirLargoAsync(Stream salida, long valor, CancellationToken cancelacion)
        => await salida.WriteAsync(BitConverter.GetBytes(valor), cancelacion);
    private static async Task<int> LeerEnteroAsync(Stream entrada, CancellationToken cancelacion)
    {
        var datos = new byte[4];
        await LeerExactoAsync(entrada, datos, cancelacion);
        return BitConverter.ToInt32(datos);
    }
    private static async Task<long> LeerLargoAsync(Stream entrada, CancellationToken cancelacion)
    {
        var datos = new byte[8];
        await LeerExactoAsync(entrada, datos, cancelacion);
        return BitConverter.ToInt64(datos);
    }
    /// <summary>
    /// ReadAsync may return fewer bytes than asked, so this loops; a return of 0 before the buffer
    /// is full means the package ended early.
    /// </summary>
    private static async Task LeerExactoAsync(Stream entrada, Memory<byte> destino, CancellationToken cancelacion)
    {
        var leidos = 0;
        while (leidos < destino.Length)
        {
            var n = await entrada.ReadAsync(destino[leidos..], cancelacion);
            if (n == 0)
            {
                throw new EndOfStreamException("El paquete esta incompleto.");
            }
            leidos += n;
        }
    }
    private static async Task CopiarExactoAsync(Stream entrada, Stream salida, long cantidad, byte[] buffer, CancellationToken cancelacion)
    {
        while (cantidad > 0)
        {
            // Math.Min caps each read at the buffer length, which keeps the int cast in range:
            // 3,000,000 bytes with the 1 MiB buffer take reads of 1,048,576, 1,048,576 and
            // 902,848.
            var n = await entrada.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, cantidad)), cancelacion);
            if (n == 0)
            {
                throw new EndOfStreamException("El paquete esta incompleto.");
            }
            await salida.WriteAsync(buffer.AsMemory(0, n), cancelacion);
            cantidad -= n;
        }
    }
    /// <summary>
    /// Reads and discards by copying into Stream.Null, reusing the caller's buffer.
    /// </summary>
    private static Task SaltarAsync(Stream entrada, long cantidad, byte[] buffer, CancellationToken cancelacion)
        => CopiarExactoAsync(entrada, Stream.Null, cantidad, buffer, cancelacion);
}
