/*
 * Hashes byte spans and files with SHA-256 as lowercase hex, and signs and verifies with ECDSA
 * over SHA-256. Private keys are exchanged as PKCS#8 bytes and public keys as SubjectPublicKeyInfo
 * bytes. CrearParFirma creates such a pair on curve P-256.
 */
using System.Security.Cryptography;

namespace PelriTra.Shared;

public static class SeguridadCriptografica
{
    public static string Sha256Hex(ReadOnlySpan<byte> datos) =>
        Convert.ToHexString(SHA256.HashData(datos)).ToLowerInvariant();

    public static async Task<string> Sha256ArchivoAsync(string ruta, CancellationToken cancelacion = default)
    {
        // Opened read-only with a 1 MiB buffer and asynchronous I/O. FileShare.Read lets other
        // readers keep the file open while it is hashed.
        await using var flujo = new FileStream(
            ruta, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        var hash = await SHA256.HashDataAsync(flujo, cancelacion);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static byte[] Firmar(ReadOnlySpan<byte> datos, ReadOnlySpan<byte> clavePrivadaPkcs8)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(clavePrivadaPkcs8, out _);
        return ecdsa.SignData(datos, HashAlgorithmName.SHA256);
    }

    public static bool Verificar(ReadOnlySpan<byte> datos, ReadOnlySpan<byte> firma, ReadOnlySpan<byte> clavePublicaSpki)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(clavePublicaSpki, out _);
        // Returns false for a signature that does not match. Malformed key bytes make the import
        // above throw instead.
        return ecdsa.VerifyData(datos, firma, HashAlgorithmName.SHA256);
    }

    public static (byte[] ClavePrivadaPkcs8, byte[] ClavePublicaSpki) CrearParFirma()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKey(), ecdsa.ExportSubjectPublicKeyInfo());
    }
}
