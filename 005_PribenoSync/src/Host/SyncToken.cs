using System.Security.Cryptography;
using System.Text;

namespace Pribeno.Sync.Host;

/// <summary>
/// Geheimer Sitzungs-Token: ≥ 32 zufällige Byte, als Base64Url-ähnliche Zeichenkette (URL-
/// sicher, kein Padding). Konstantzeit-Vergleich gegen Zeitseitenkanal (ADR-002 §"Sitzungs-
/// QR-Code").
/// </summary>
public static class SyncToken
{
    public static string Generate()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        // 32 bytes give 44 Base64 characters including one '=', which is trimmed, leaving 43
        // URL-safe characters.
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    public static bool Matches(string expected, string? provided)
    {
        if (string.IsNullOrEmpty(provided)) return false;
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        var providedBytes = Encoding.UTF8.GetBytes(provided);
        // Lengths are compared first because FixedTimeEquals only compares spans of equal length.
        return expectedBytes.Length == providedBytes.Length
            && CryptographicOperations.FixedTimeEquals(expectedBytes, providedBytes);
    }
}
