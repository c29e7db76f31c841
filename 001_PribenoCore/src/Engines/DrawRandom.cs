/*
 * Cryptographic RNG helpers: an in-place shuffle and a coin flip.
 */
using System.Security.Cryptography;

namespace Pribeno.Core.Engines;

/// <summary>
/// Secure-RNG-based random operations used by draw mode so the draw
/// order and colors are non-predictable.
/// </summary>
public static class DrawRandom
{
    /// <summary>
    /// Generic Fisher-Yates shuffle backed by
    /// <see cref="RandomNumberGenerator.GetInt32(int)"/>.
    /// </summary>
    public static void Shuffle<T>(IList<T> list)
    {
        // j ranges over 0..i inclusive, so every permutation is equally likely; lists of zero or
        // one items stay unchanged.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = RandomNumberGenerator.GetInt32(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    /// <summary>Fair coin toss backed by
    /// <see cref="RandomNumberGenerator.GetInt32(int)"/>.</summary>
    public static bool CoinFlip()
    {
        // Returns true when the value is 0, out of 0 or 1.
        return RandomNumberGenerator.GetInt32(2) == 0;
    }
}
