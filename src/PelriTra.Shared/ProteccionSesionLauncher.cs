/*
 * Builds a per-launch credential for PELRITRA.exe from the build, the lowercased manifest id, a
 * random session id and the Unix issue time. These are joined into a canonical string and signed
 * with HMAC-SHA256 using the given key. CrearArgumentos turns the credential into --l2u-*
 * command-line pairs. Canonico is public and produces exactly the string that is signed.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PelriTra.Shared;

/// <summary>
/// Prueba local que PELRITRA.exe recibe del launcher.
/// </summary>
public static class ProteccionSesionLauncher
{
    public const string ArgumentoBuild = "--l2u-build";
    public const string ArgumentoManifestId = "--l2u-manifest";
    public const string ArgumentoSesion = "--l2u-session";
    public const string ArgumentoEmitidaUnix = "--l2u-issued";
    public const string ArgumentoRespuesta = "--l2u-response";

    public static CredencialSesionLauncher Crear(
        long build,
        string manifestId,
        string secreto,
        DateTimeOffset? ahora = null)
    {
        if (build < 0) throw new ArgumentOutOfRangeException(nameof(build));
        if (!EsHexadecimal(manifestId, 64))
            throw new InvalidDataException("El manifestId no tiene el formato SHA-256 esperado.");
        // The key is measured in UTF-8 bytes, so it needs at least 32 bytes, which can be fewer
        // than 32 characters.
        if (Encoding.UTF8.GetByteCount(secreto) < 32)
            throw new InvalidOperationException("El secreto compilado del launcher no es valido.");

        // 16 random bytes give a 32-character lowercase hex session id for each call.
        var sesion = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var emitida = (ahora ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        // For example, build 42 issued at 1700000000 yields "42|<manifest>|<session>|1700000000".
        // Invariant culture keeps locale separators out of the numbers.
        var canonico = Canonico(build, manifestId.ToLowerInvariant(), sesion, emitida);
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secreto));
        var respuesta = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonico))).ToLowerInvariant();
        return new CredencialSesionLauncher(build, manifestId.ToLowerInvariant(), sesion, emitida, respuesta);
    }

    /// <summary>
    /// Values are joined with single spaces and not quoted. Values produced by Crear are only
    /// digits or lowercase hex, so each stays one argument.
    /// </summary>
    public static string CrearArgumentos(CredencialSesionLauncher credencial) =>
        string.Join(' ',
            ArgumentoBuild, credencial.Build.ToString(CultureInfo.InvariantCulture),
            ArgumentoManifestId, credencial.ManifestId,
            ArgumentoSesion, credencial.Sesion,
            ArgumentoEmitidaUnix, credencial.EmitidaUnix.ToString(CultureInfo.InvariantCulture),
            ArgumentoRespuesta, credencial.Respuesta);

    public static string Canonico(long build, string manifestId, string sesion, long emitidaUnix) =>
        string.Join('|',
            build.ToString(CultureInfo.InvariantCulture),
            manifestId,
            sesion,
            emitidaUnix.ToString(CultureInfo.InvariantCulture));

    private static bool EsHexadecimal(string valor, int longitud) =>
        valor.Length == longitud && valor.All(Uri.IsHexDigit);
}
