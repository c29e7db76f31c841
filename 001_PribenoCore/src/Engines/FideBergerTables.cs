/*
 * Holds fixed round-robin schedules for 4, 6, 8, 10, 12, 14 and 16 players and looks them up by
 * padded player count. HasTable rounds an odd count up before checking, but GetTable takes the
 * even table size itself and throws for anything else, so callers must pad first. Each table has n
 * − 1 rounds of n/2 pairs. In every table the first pair of round index k holds rank n: second
 * when k is even, against rank k/2 + 1, and first when k is odd, against rank n/2 + (k + 1)/2.
 */
namespace Pribeno.Core.Engines;

using Pribeno.Core.Resources;

/// <summary>
/// FIDE Berger pairing tables for n=4 through n=16 players (FIDE Handbook C.05.3.M/A).
/// Values are 1-indexed player start ranks.
/// Odd player counts are padded with a dummy player (rank n+1) which receives byes.
///
/// Each table element: outer = round index (0-based), inner = list of [higher_rank, lower_rank] pairs.
/// </summary>
public static class FideBergerTables
{
    /// <summary>
    /// Three rounds of two pairs; each of the six possible pairs of the four ranks occurs exactly
    /// once.
    /// </summary>
    private static readonly int[][][] Table4 = [new int[][]
    {
            [ 1, 4 ], [ 2, 3 ]
    },
    new int[][]
    {
            [ 4, 3 ], [ 1, 2 ]
    },
    new int[][]
    {
            [ 2, 4 ], [ 3, 1 ]
    }];

    /// <summary>
    /// Five rounds of three pairs, covering each of the fifteen pairs of six ranks once. For five
    /// players rank 6 is the dummy, so its partner in the first pair has the bye, for example rank
    /// 4 in round index 1.
    /// </summary>
    private static readonly int[][][] Table6 = [new int[][]
    {
            [ 1, 6 ], [ 2, 5 ], [ 3, 4 ]
    },
    new int[][]
    {
            [ 6, 4 ], [ 5, 3 ], [ 1, 2 ]
    },
    new int[][]
    {
            [ 2, 6 ], [ 3, 1 ], [ 4, 5 ]
    },
    new int[][]
    {
            [ 6, 5 ], [ 1, 4 ], [ 2, 3 ]
    },
    new int[][]
    {
            [ 3, 6 ], [ 4, 2 ], [ 5, 1 ]
    }];

    /// <summary>
    /// Seven rounds of four pairs. Example of the rank-n rule: round index 1 gives 8/2 + 1 = 5, so
    /// [8, 5], and round index 4 gives 4/2 + 1 = 3, so [3, 8]. With seven players, player 5 has the
    /// bye in round index 1.
    /// </summary>
    private static readonly int[][][] Table8 = [new int[][]
    {
            [ 1, 8 ], [ 2, 7 ], [ 3, 6 ], [ 4, 5 ]
    },
    new int[][]
    {
            [ 8, 5 ], [ 6, 4 ], [ 7, 3 ], [ 1, 2 ]
    },
    new int[][]
    {
            [ 2, 8 ], [ 3, 1 ], [ 4, 7 ], [ 5, 6 ]
    },
    new int[][]
    {
            [ 8, 6 ], [ 7, 5 ], [ 1, 4 ], [ 2, 3 ]
    },
    new int[][]
    {
            [ 3, 8 ], [ 4, 2 ], [ 5, 1 ], [ 6, 7 ]
    },
    new int[][]
    {
            [ 8, 7 ], [ 1, 6 ], [ 2, 5 ], [ 3, 4 ]
    },
    new int[][]
    {
            [ 4, 8 ], [ 5, 3 ], [ 6, 2 ], [ 7, 1 ]
    }];

    /// <summary>
    /// Nine rounds of five pairs; rank 10 meets ranks 1 to 5 in even round indexes and ranks 6 to 9
    /// in odd ones.
    /// </summary>
    private static readonly int[][][] Table10 = [new int[][]
    {
            [ 1, 10 ], [ 2, 9 ], [ 3, 8 ], [ 4, 7 ], [ 5, 6 ]
    },
    new int[][]
    {
            [ 10, 6 ], [ 7, 5 ], [ 8, 4 ], [ 9, 3 ], [ 1, 2 ]
    },
    new int[][]
    {
            [ 2, 10 ], [ 3, 1 ], [ 4, 9 ], [ 5, 8 ], [ 6, 7 ]
    },
    new int[][]
    {
            [ 10, 7 ], [ 8, 6 ], [ 9, 5 ], [ 1, 4 ], [ 2, 3 ]
    },
    new int[][]
    {
            [ 3, 10 ], [ 4, 2 ], [ 5, 1 ], [ 6, 9 ], [ 7, 8 ]
    },
    new int[][]
    {
            [ 10, 8 ], [ 9, 7 ], [ 1, 6 ], [ 2, 5 ], [ 3, 4 ]
    },
    new int[][]
    {
            [ 4, 10 ], [ 5, 3 ], [ 6, 2 ], [ 7, 1 ], [ 8, 9 ]
    },
    new int[][]
    {
            [ 10, 9 ], [ 1, 8 ], [ 2, 7 ], [ 3, 6 ], [ 4, 5 ]
    },
    new int[][]
    {
            [ 5, 10 ], [ 6, 4 ], [ 7, 3 ], [ 8, 2 ], [ 9, 1 ]
    }];

    /// <summary>
    /// Eleven rounds of six pairs. The last round index, 10, is even, so rank 12 ends in second
    /// place against rank 6.
    /// </summary>
    private static readonly int[][][] Table12 = [new int[][]
    {
            [ 1, 12 ], [ 2, 11 ], [ 3, 10 ], [ 4, 9 ], [ 5, 8 ], [ 6, 7 ]
    },
    new int[][]
    {
            [ 12, 7 ], [ 8, 6 ], [ 9, 5 ], [ 10, 4 ], [ 11, 3 ], [ 1, 2 ]
    },
    new int[][]
    {
            [ 2, 12 ], [ 3, 1 ], [ 4, 11 ], [ 5, 10 ], [ 6, 9 ], [ 7, 8 ]
    },
    new int[][]
    {
            [ 12, 8 ], [ 9, 7 ], [ 10, 6 ], [ 11, 5 ], [ 1, 4 ], [ 2, 3 ]
    },
    new int[][]
    {
            [ 3, 12 ], [ 4, 2 ], [ 5, 1 ], [ 6, 11 ], [ 7, 10 ], [ 8, 9 ]
    },
    new int[][]
    {
            [ 12, 9 ], [ 10, 8 ], [ 11, 7 ], [ 1, 6 ], [ 2, 5 ], [ 3, 4 ]
    },
    new int[][]
    {
            [ 4, 12 ], [ 5, 3 ], [ 6, 2 ], [ 7, 1 ], [ 8, 11 ], [ 9, 10 ]
    },
    new int[][]
    {
            [ 12, 10 ], [ 11, 9 ], [ 1, 8 ], [ 2, 7 ], [ 3, 6 ], [ 4, 5 ]
    },
    new int[][]
    {
            [ 5, 12 ], [ 6, 4 ], [ 7, 3 ], [ 8, 2 ], [ 9, 1 ], [ 10, 11 ]
    },
    new int[][]
    {
            [ 12, 11 ], [ 1, 10 ], [ 2, 9 ], [ 3, 8 ], [ 4, 7 ], [ 5, 6 ]
    },
    new int[][]
    {
            [ 6, 12 ], [ 7, 5 ], [ 8, 4 ], [ 9, 3 ], [ 10, 2 ], [ 11, 1 ]
    }];

    /// <summary>
    /// Thirteen rounds of seven pairs; round index 12 pairs rank 14 with rank 7.
    /// </summary>
    private static readonly int[][][] Table14 = [new int[][]
    {
            [ 1, 14 ], [ 2, 13 ], [ 3, 12 ], [ 4, 11 ], [ 5, 10 ], [ 6, 9 ], [ 7, 8 ]
    },
    new int[][]
    {
            [ 14, 8 ], [ 9, 7 ], [ 10, 6 ], [ 11, 5 ], [ 12, 4 ], [ 13, 3 ], [ 1, 2 ]
    },
    new int[][]
    {
            [ 2, 14 ], [ 3, 1 ], [ 4, 13 ], [ 5, 12 ], [ 6, 11 ], [ 7, 10 ], [ 8, 9 ]
    },
    new int[][]
    {
            [ 14, 9 ], [ 10, 8 ], [ 11, 7 ], [ 12, 6 ], [ 13, 5 ], [ 1, 4 ], [ 2, 3 ]
    },
    new int[][]
    {
            [ 3, 14 ], [ 4, 2 ], [ 5, 1 ], [ 6, 13 ], [ 7, 12 ], [ 8, 11 ], [ 9, 10 ]
    },
    new int[][]
    {
            [ 14, 10 ], [ 11, 9 ], [ 12, 8 ], [ 13, 7 ], [ 1, 6 ], [ 2, 5 ], [ 3, 4 ]
    },
    new int[][]
    {
            [ 4, 14 ], [ 5, 3 ], [ 6, 2 ], [ 7, 1 ], [ 8, 13 ], [ 9, 12 ], [ 10, 11 ]
    },
    new int[][]
    {
            [ 14, 11 ], [ 12, 10 ], [ 13, 9 ], [ 1, 8 ], [ 2, 7 ], [ 3, 6 ], [ 4, 5 ]
    },
    new int[][]
    {
            [ 5, 14 ], [ 6, 4 ], [ 7, 3 ], [ 8, 2 ], [ 9, 1 ], [ 10, 13 ], [ 11, 12 ]
    },
    new int[][]
    {
            [ 14, 12 ], [ 13, 11 ], [ 1, 10 ], [ 2, 9 ], [ 3, 8 ], [ 4, 7 ], [ 5, 6 ]
    },
    new int[][]
    {
            [ 6, 14 ], [ 7, 5 ], [ 8, 4 ], [ 9, 3 ], [ 10, 2 ], [ 11, 1 ], [ 12, 13 ]
    },
    new int[][]
    {
            [ 14, 13 ], [ 1, 12 ], [ 2, 11 ], [ 3, 10 ], [ 4, 9 ], [ 5, 8 ], [ 6, 7 ]
    },
    new int[][]
    {
            [ 7, 14 ], [ 8, 6 ], [ 9, 5 ], [ 10, 4 ], [ 11, 3 ], [ 12, 2 ], [ 13, 1 ]
    }];

    /// <summary>
    /// Fifteen rounds of eight pairs, the largest table. Both 15 and 16 players use it, and 17
    /// players have no table.
    /// </summary>
    private static readonly int[][][] Table16 = [new int[][]
    {
            [ 1, 16 ], [ 2, 15 ], [ 3, 14 ], [ 4, 13 ], [ 5, 12 ], [ 6, 11 ], [ 7, 10 ], [ 8, 9 ]
    },
    new int[][]
    {
            [ 16, 9 ], [ 10, 8 ], [ 11, 7 ], [ 12, 6 ], [ 13, 5 ], [ 14, 4 ], [ 15, 3 ], [ 1, 2 ]
    },
    new int[][]
    {
            [ 2, 16 ], [ 3, 1 ], [ 4, 15 ], [ 5, 14 ], [ 6, 13 ], [ 7, 12 ], [ 8, 11 ], [ 9, 10 ]
    },
    new int[][]
    {
            [ 16, 10 ], [ 11, 9 ], [ 12, 8 ], [ 13, 7 ], [ 14, 6 ], [ 15, 5 ], [ 1, 4 ], [ 2, 3 ]
    },
    new int[][]
    {
            [ 3, 16 ], [ 4, 2 ], [ 5, 1 ], [ 6, 15 ], [ 7, 14 ], [ 8, 13 ], [ 9, 12 ], [ 10, 11 ]
    },
    new int[][]
    {
            [ 16, 11 ], [ 12, 10 ], [ 13, 9 ], [ 14, 8 ], [ 15, 7 ], [ 1, 6 ], [ 2, 5 ], [ 3, 4 ]
    },
    new int[][]
    {
            [ 4, 16 ], [ 5, 3 ], [ 6, 2 ], [ 7, 1 ], [ 8, 15 ], [ 9, 14 ], [ 10, 13 ], [ 11, 12 ]
    },
    new int[][]
    {
            [ 16, 12 ], [ 13, 11 ], [ 14, 10 ], [ 15, 9 ], [ 1, 8 ], [ 2, 7 ], [ 3, 6 ], [ 4, 5 ]
    },
    new int[][]
    {
            [ 5, 16 ], [ 6, 4 ], [ 7, 3 ], [ 8, 2 ], [ 9, 1 ], [ 10, 15 ], [ 11, 14 ], [ 12, 13 ]
    },
    new int[][]
    {
            [ 16, 13 ], [ 14, 12 ], [ 15, 11 ], [ 1, 10 ], [ 2, 9 ], [ 3, 8 ], [ 4, 7 ], [ 5, 6 ]
    },
    new int[][]
    {
            [ 6, 16 ], [ 7, 5 ], [ 8, 4 ], [ 9, 3 ], [ 10, 2 ], [ 11, 1 ], [ 12, 15 ], [ 13, 14 ]
    },
    new int[][]
    {
            [ 16, 14 ], [ 15, 13 ], [ 1, 12 ], [ 2, 11 ], [ 3, 10 ], [ 4, 9 ], [ 5, 8 ], [ 6, 7 ]
    },
    new int[][]
    {
            [ 7, 16 ], [ 8, 6 ], [ 9, 5 ], [ 10, 4 ], [ 11, 3 ], [ 12, 2 ], [ 13, 1 ], [ 14, 15 ]
    },
    new int[][]
    {
            [ 16, 15 ], [ 1, 14 ], [ 2, 13 ], [ 3, 12 ], [ 4, 11 ], [ 5, 10 ], [ 6, 9 ], [ 7, 8 ]
    },
    new int[][]
    {
            [ 8, 16 ], [ 9, 7 ], [ 10, 6 ], [ 11, 5 ], [ 12, 4 ], [ 13, 3 ], [ 14, 2 ], [ 15, 1 ]
    }];

    /// <summary>
    /// Example: 5 pads to 6 and 15 pads to 16, both true, and 3 pads to 4. 0 and 2 give false, and
    /// 17 pads to 18 and gives false.
    /// </summary>
    public static bool HasTable(int playerCount)
    {
        // Odd counts gain one dummy, the same padding the tables assume.
        int paddedCount = ((playerCount % 2 == 0) ? playerCount : (playerCount + 1));
        return paddedCount switch
        {
            4 or 6 or 8 or 10 or 12 or 14 or 16 => true,
            _ => false,
        };
    }

    /// <summary>
    /// n is the padded table size, not the raw player count: GetTable(5) throws while GetTable(6)
    /// returns Table6. Callers get the shared static array, not a copy, so writing into it would
    /// change every later lookup.
    /// </summary>
    public static int[][][] GetTable(int n)
    {
        // The exception message comes from a localized format string filled with n.
        return n switch
        {
            4 => Table4,
            6 => Table6,
            8 => Table8,
            10 => Table10,
            12 => Table12,
            14 => Table14,
            16 => Table16,
            _ => throw new ArgumentOutOfRangeException(nameof(n), string.Format(LocalizationManager.GetString("C07BergerTableNotAvailableDetailed"), n)),
        };
    }
}
