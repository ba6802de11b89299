/*
 * Holds the built-in public key as a Base64 constant and returns its decoded bytes, failing with
 * an explicit error when the constant is blank.
 */
namespace PelriTra.Shared;

public static class ClavePublicaPublicacion {
    public const string Base64Spki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEKgjyrUm7sP/7fCbI0yZvon7DoUBk4q/mlWFtuyDA5GyYwBXANI5Um7Jwb2I4xFZRZJtcZSmaD2csmHUVK2urQA==";

    public static byte[] Obtener() {
        if (string.IsNullOrWhiteSpace(Base64Spki)) {
            throw new InvalidOperationException("El ejecutable no contiene una clave publica de publicación.");
        }

        return Convert.FromBase64String(Base64Spki);
    }
}
