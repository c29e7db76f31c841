using System.Security.Cryptography;
using System.Text;

namespace Pribeno.Sync.Host;

/// <summary>
/// 6-stelliger Beitrittscode (R3-F2): Crockford-artiges Alphabet ohne leicht verwechselbare
/// Zeichen (kein I, L, O, U); <see cref="Normalize"/> faltet I und L zu 1 sowie O zu 0.
/// </summary>
public static class JoinCode
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public const int Length = 6;
    public static string Generate()
    {
        var bytes = RandomNumberGenerator.GetBytes(Length);
        Span<char> chars = stackalloc char[Length];
        for (var i = 0; i < Length; i++)
            chars[i] = Alphabet[bytes[i] % Alphabet.Length];
        return new string(chars);
    }

    /// <summary>Großschreibt, faltet verwechselbare Zeichen und entfernt Bindestriche, Leerzeichen und Tabs.</summary>
    public static string Normalize(string input)
    {
        var sb = new StringBuilder(input.Length);
        foreach (var raw in input.ToUpperInvariant())
        {
            // Folding happens after upper-casing, so lower-case i, l and o fold as well.
            var c = raw switch { 'I' or 'L' => '1', 'O' => '0', _ => raw };
            if (c is '-' or '\t' or ' ') continue;
            sb.Append(c);
        }
        return sb.ToString();
    }

    public static bool Matches(string expected, string? provided)
    {
        // Null or empty input never matches, even if the expected code were empty.
        if (string.IsNullOrEmpty(provided)) return false;
        // Both sides are normalized, so input such as "ab c-d1" with spaces, hyphens and mixed
        // case matches the stored code.
        var normalizedExpected = Normalize(expected);
        var normalizedProvided = Normalize(provided);
        var expectedBytes = Encoding.UTF8.GetBytes(normalizedExpected);
        var providedBytes = Encoding.UTF8.GetBytes(normalizedProvided);
        return expectedBytes.Length == providedBytes.Length
            && CryptographicOperations.FixedTimeEquals(expectedBytes, providedBytes);
    }
}
