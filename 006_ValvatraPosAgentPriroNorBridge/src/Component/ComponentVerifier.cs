/*
 * Checks that the payment library file exists and that its SHA-256 digest matches an expected hex
 * string. It returns a Spanish error message for the first failed check, or null when the file
 * matches.
 */
using System.Security.Cryptography;

namespace Valvatra.Pos.Agent.PriroNorBridge.Component;

internal static class ComponentVerifier
{
    /// <summary>Devuelve un error legible o null si la librería está presente e íntegra.</summary>
    public static string? Verify(string path, string? expectedSha256)
    {
        // The missing-file check runs first, so a missing file is reported as not installed even
        // when no expected digest was given.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return "La librería oficial de Prironor no está instalada.";
        }

        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            return "No se indicó la huella esperada de la librería oficial de Prironor.";
        }

        var actual = ComputeSha256(path);
        // The computed digest is uppercase hex, so the ignore-case comparison also accepts a
        // lowercase expected value; whitespace around the expected value is trimmed.
        return string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null
            : "La librería oficial de Prironor fue modificada.";
    }

    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        // For example, the bytes 0xAB, 0x01 format as "AB-01", which becomes "AB01" once the
        // dashes are removed.
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
    }
}
