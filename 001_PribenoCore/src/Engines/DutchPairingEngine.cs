/*
 * Builds one Swiss round from a list of tournament players. GenerateRound filters and sorts the
 * active players, sets aside a bye player when the count is odd, and hands the rest to
 * PairBracket. PairBracket walks the score groups from the top and carries unpaired players down
 * into the next group. PairWithin splits each pool into halves and calls the recursive TryMatch,
 * first forbidding rematches and then allowing them; CreatePairing and DetermineColors turn each
 * match into a Pairing with colours. GenerateRound sets the round number and first-round colour
 * fields before any pairing is built, so one instance serves one round at a time.
 */
namespace Pribeno.Core.Engines;

using Pribeno.Core.Models;
using Pribeno.Core.Resources;

/// <summary>
/// Dutch Swiss pairing engine.
/// Rules based on FIDE Dutch system (C04 Annex A).
///
/// Algorithm per bracket:
/// 1. Sort players by score, then rating, then start number
/// 2. Within each score group, pair top half with bottom half
/// 3. Avoid rematches
/// 4. If odd number, give bye to lowest-ranked player who hasn't had one
/// </summary>
public class DutchPairingEngine
{
    /// <summary>
    /// Read by DetermineColors only in round one; GenerateRound overwrites it on each call.
    /// </summary>
    private FirstRoundColorRule _firstRoundColor = FirstRoundColorRule.White;

    /// <summary>
    /// DetermineColors applies the round-one colour rule only when this is 1.
    /// </summary>
    private int _roundNumber;

    /// <summary>
    /// Returns boards numbered from 1, with the bye, if any, on the last board and BlackPlayerId
    /// null. Withdrawn and absent players get no pairing.
    /// </summary>
    public List<Pairing> GenerateRound(List<TournamentPlayer> players, int roundId, int roundNumber, FirstRoundColorRule firstRoundColor = FirstRoundColorRule.White)
    {
        _roundNumber = roundNumber;
        // Random is treated as White, so round-one colours are deterministic.
        _firstRoundColor = firstRoundColor == FirstRoundColorRule.Random ? FirstRoundColorRule.White : firstRoundColor;
        // Order is points descending, then rating descending with a missing rating counted as 0,
        // then starting rank ascending.
        List<TournamentPlayer> activePlayers = players.Where(f => !f.IsWithdrawn && !f.IsAbsent).OrderByDescending(f => f.Points).ThenByDescending(f => f.RatingAtStart ?? 0).ThenBy(f => f.StartingRank).ToList();
        List<Pairing> pairings = new List<Pairing>();
        HashSet<int> excluded = new HashSet<int>();
        int boardNumber = 1;
        TournamentPlayer? byePlayer = null;
        // An odd count leaves one player over. Removing the bye player first makes the rest even,
        // so PairBracket's final loop can pair everyone still left.
        if (activePlayers.Count % 2 == 1)
        {
            byePlayer = FindByeCandidate(activePlayers);
            // This set is also passed to PairBracket as its paired set, so the bye player counts
            // as already paired there.
            excluded.Add(byePlayer.Id);
        }
        List<TournamentPlayer> toPair = activePlayers.Where((TournamentPlayer c) => !excluded.Contains(c.Id)).ToList();
        pairings.AddRange(PairBracket(toPair, excluded, roundId, ref boardNumber));
        if (byePlayer != null)
        {
            pairings.Add(new Pairing
            {
                RoundId = roundId,
                BoardNumber = boardNumber++,
                WhitePlayerId = byePlayer.Id,
                WhitePlayer = byePlayer,
                BlackPlayerId = null,
                Result = GameResult.Bye
            });
        }
        return pairings;
    }

    /// <summary>
    /// Builds pairings score group by score group in descending points. pool keeps players left
    /// unpaired by higher groups at its front, and each new group is appended after them before
    /// PairWithin runs, so those floaters are tried first at the lower level.
    /// </summary>
    private List<Pairing> PairBracket(List<TournamentPlayer> players, HashSet<int> paired, int roundId, ref int boardNumber)
    {
        List<Pairing> pairings = new List<Pairing>();
        List<IGrouping<double, TournamentPlayer>> scoreGroups = (from c in players
                                                                 group c by c.Points).OrderByDescending(c => c.Key).ToList();
        List<TournamentPlayer> pool = new List<TournamentPlayer>();
        foreach (IGrouping<double, TournamentPlayer> group in scoreGroups)
        {
            pool.AddRange(group.OrderByDescending((TournamentPlayer c) => c.RatingAtStart ?? 0).ThenBy((TournamentPlayer c) => c.StartingRank));
            List<Pairing> groupPairings = PairWithin(pool, paired, roundId, ref boardNumber);
            pairings.AddRange(groupPairings);
            // Removing matched players from pool and adding them to paired keeps them out of later
            // groups; whoever remains floats down.
            foreach (Pairing pairing in groupPairings)
            {
                if (pairing.WhitePlayerId.HasValue)
                {
                    pool.RemoveAll((TournamentPlayer c) => c.Id == pairing.WhitePlayerId.Value);
                    paired.Add(pairing.WhitePlayerId.Value);
                }
                if (pairing.BlackPlayerId.HasValue)
                {
                    pool.RemoveAll((TournamentPlayer c) => c.Id == pairing.BlackPlayerId.Value);
                    paired.Add(pairing.BlackPlayerId.Value);
                }
            }
        }
        // Players still unmatched after the lowest group are paired in pool order, first with
        // second, with no rematch check. Example: pool [P, Q, R, S] gives P–Q, then R–S.
        while (pool.Count >= 2)
        {
            Pairing floaterPairing = CreatePairing(pool[0], pool[1], roundId, boardNumber, isFloater: true);
            pairings.Add(floaterPairing);
            boardNumber++;
            // Index 1 is removed before index 0 so that the second removal still points at the
            // right player.
            pool.RemoveAt(1);
            pool.RemoveAt(0);
        }
        return pairings;
    }

    /// <summary>
    /// Splits bracket into upper, the first Count/2 players, and lower, the rest. Example: six
    /// sorted players A–F give upper A,B,C and lower D,E,F; with no past games the result is A–D,
    /// B–E, C–F. Unmatched players stay in the caller's pool.
    /// </summary>
    private List<Pairing> PairWithin(List<TournamentPlayer> bracket, HashSet<int> paired, int roundId, ref int boardNumber)
    {
        if (bracket.Count < 2)
        {
            return new List<Pairing>();
        }
        int half = bracket.Count / 2;
        List<TournamentPlayer> upper = bracket.Take(half).ToList();
        List<TournamentPlayer> lower = bracket.Skip(half).ToList();
        // Only an odd bracket lets TryMatch leave one upper player unmatched.
        bool useFirstAsActivePlayers = bracket.Count % 2 == 1;
        List<Pairing> pairings = new List<Pairing>();
        bool[] used = new bool[lower.Count];
        // TryMatch advances this copy, so boardNumber moves on only after a pass is settled.
        int initialBoardNumber = boardNumber;
        int pullDownAllowance = 0;
        // The first pass forbids rematches. If it cannot place every upper player, the state is
        // reset and a second pass allows them.
        if (!TryMatch(upper, lower, used, paired, 0, pairings, roundId, ref initialBoardNumber, allowRematch: false, useFirstAsActivePlayers, ref pullDownAllowance))
        {
            pairings.Clear();
            initialBoardNumber = boardNumber;
            Array.Clear(used);
            pullDownAllowance = 0;
            // If this pass also fails, backtracking has already removed all its pairings, so the
            // bracket adds nothing and all its players float down.
            TryMatch(upper, lower, used, paired, 0, pairings, roundId, ref initialBoardNumber, allowRematch: true, useFirstAsActivePlayers, ref pullDownAllowance);
        }
        boardNumber = initialBoardNumber;
        return pairings;
    }

    /// <summary>
    /// Runs a depth-first backtracking search over the upper players in order, giving each one the
    /// first unused, unpaired lower player it may meet. On success, result holds one pairing per
    /// matched upper player. On failure, result, used and boardNumber are back to their state at
    /// entry.
    /// </summary>
    private bool TryMatch(List<TournamentPlayer> upper, List<TournamentPlayer> lower, bool[] used, HashSet<int> paired, int ui, List<Pairing> result, int roundId, ref int boardNumber, bool allowRematch, bool useFirstAsActivePlayers, ref int pullDownAllowance)
    {
        if (ui == upper.Count)
        {
            return true;
        }
        TournamentPlayer player = upper[ui];
        // An upper player already in paired is skipped without using up a lower slot.
        if (paired.Contains(player.Id))
        {
            return TryMatch(upper, lower, used, paired, ui + 1, result, roundId, ref boardNumber, allowRematch, useFirstAsActivePlayers, ref pullDownAllowance);
        }
        HashSet<int> opponentIds = player.GetOpponentIds().ToHashSet();
        for (int i = 0; i < lower.Count; i++)
        {
            // Lower players are tried in order, so the earliest-ranked allowed one wins. Example:
            // if A has already played D, A gets E and B then takes D.
            if (!used[i] && !paired.Contains(lower[i].Id) && (allowRematch || !opponentIds.Contains(lower[i].Id)))
            {
                used[i] = true;
                int savedBoardNumber = boardNumber;
                // ui is passed as the colour index, so round-one colours alternate down the upper
                // half.
                result.Add(CreatePairing(player, lower[i], roundId, boardNumber++, ui));
                if (TryMatch(upper, lower, used, paired, ui + 1, result, roundId, ref boardNumber, allowRematch, useFirstAsActivePlayers, ref pullDownAllowance))
                {
                    return true;
                }
                // Undoes this choice so the next lower candidate starts from the same state.
                result.RemoveAt(result.Count - 1);
                boardNumber = savedBoardNumber;
                used[i] = false;
            }
        }
        // With an odd bracket, one upper player per pass may be left unmatched and float down. The
        // allowance is restored if that path also fails.
        if (useFirstAsActivePlayers && pullDownAllowance == 0)
        {
            pullDownAllowance++;
            if (TryMatch(upper, lower, used, paired, ui + 1, result, roundId, ref boardNumber, allowRematch, useFirstAsActivePlayers, ref pullDownAllowance))
            {
                return true;
            }
            pullDownAllowance--;
        }
        return false;
    }

    /// <summary>
    /// Turns a match into an ongoing game; DetermineColors decides whether p1 takes White.
    /// </summary>
    private Pairing CreatePairing(TournamentPlayer p1, TournamentPlayer p2, int roundId, int boardNumber, int playerStartIndex = 0)
    {
        bool firstIsWhite = DetermineColors(p1, p2, playerStartIndex);
        return new Pairing
        {
            RoundId = roundId,
            BoardNumber = boardNumber,
            WhitePlayerId = (firstIsWhite ? p1.Id : p2.Id),
            WhitePlayer = (firstIsWhite ? p1 : p2),
            BlackPlayerId = (firstIsWhite ? p2.Id : p1.Id),
            BlackPlayer = (firstIsWhite ? p2 : p1),
            Result = GameResult.Ongoing
        };
    }

    /// <summary>
    /// Calls the main overload with start index 0, so in round one floater boards take the
    /// even-index colour.
    /// </summary>
    private Pairing CreatePairing(TournamentPlayer p1, TournamentPlayer p2, int roundId, int boardNumber, bool isFloater)
    {
        if (!isFloater)
        {
            p1.GetOpponentIds().Contains(p2.Id);
        }
        return CreatePairing(p1, p2, roundId, boardNumber);
    }

    /// <summary>
    /// Returns true when p1 should have White. In round one only the rule and the parity of
    /// playerStartIndex count: under White, index 0 gives p1 White and index 1 gives p1 Black, and
    /// any other rule flips this.
    /// </summary>
    private bool DetermineColors(TournamentPlayer p1, TournamentPlayer p2, int playerStartIndex = 0)
    {
        if (_roundNumber == 1)
        {
            bool topGetsWhite = _firstRoundColor == FirstRoundColorRule.White;
            bool evenIndex = (playerStartIndex & 1) == 0;
            if (!topGetsWhite)
            {
                return !evenIndex;
            }
            return evenIndex;
        }
        int balance1 = p1.ColorBalance;
        int balance2 = p2.ColorBalance;
        // A player is due Black when the last game was White and ColorBalance is above 0.
        bool p1DueBlack = p1.LastColor == 'W' && balance1 > 0;
        bool p2DueBlack = p2.LastColor == 'W' && balance2 > 0;
        // Example: p1 last 'W' with balance 1 and p2 last 'B' means only p1 is due Black, so p2
        // gets White.
        if (p1DueBlack && !p2DueBlack)
        {
            return false;
        }
        if (!p1DueBlack && p2DueBlack)
        {
            return true;
        }
        // Otherwise White goes to the lower ColorBalance, then to the higher score, then to the
        // higher rating, with missing ratings counted as 0. An exact tie gives White to p1.
        if (balance1 < balance2)
        {
            return true;
        }
        if (balance2 < balance1)
        {
            return false;
        }
        if (p1.Points > p2.Points)
        {
            return true;
        }
        if (p2.Points > p1.Points)
        {
            return false;
        }
        return (p1.RatingAtStart ?? 0) >= (p2.RatingAtStart ?? 0);
    }

    /// <summary>
    /// Prefers players without a bye, lowest points first, then highest starting rank. Example: A
    /// (1 point, rank 2) and B (1 point, rank 5) give B. If every player has had a bye, it picks
    /// the last player in the sorted order. GenerateRound calls this only with an odd, and so
    /// non-empty, list.
    /// </summary>
    private TournamentPlayer FindByeCandidate(List<TournamentPlayer> sorted)
    {
        return (from c in (from c in sorted
                           where !c.ReceivedBye
                           select c).OrderBy((TournamentPlayer c) => c.Points).ThenByDescending((TournamentPlayer c) => c.StartingRank)
                select c).FirstOrDefault() ?? sorted.Last();
    }

    /// <summary>
    /// Counts, for each active player, the other active players not yet met; a player with none is
    /// blocked and listed by full name. Scores and byes play no part. Returns null when nobody is
    /// blocked; a lone active player is always reported.
    /// </summary>
    public RoundConstraintWarning? CheckConstraints(List<TournamentPlayer> players)
    {
        List<TournamentPlayer> active = players.Where((TournamentPlayer f) => !f.IsWithdrawn && !f.IsAbsent).ToList();
        List<string> blocked = new List<string>();
        foreach (TournamentPlayer player in active)
        {
            HashSet<int> opponentIds = player.GetOpponentIds().ToHashSet();
            if (active.Count((TournamentPlayer c) => c.Id != player.Id && !opponentIds.Contains(c.Id)) == 0)
            {
                blocked.Add(player.Player.FullName);
            }
        }
        if (blocked.Count == 0)
        {
            return null;
        }
        // Uses the single-name text with the name for one blocked player, and the plural text with
        // the count otherwise.
        return new RoundConstraintWarning
        {
            BlockedPlayers = blocked,
            Message = ((blocked.Count == 1) ? (string.Format(LocalizationManager.GetString("C07Constraint_Single"), blocked[0]) ?? "") : (blocked.Count + string.Format(LocalizationManager.GetString("C07Constraint_Plural"), blocked.Count) ?? ""))
        };
    }
}

/// <summary>
/// Holds the result of CheckConstraints. Both properties are init-only and start empty rather than
/// null.
/// </summary>
public class RoundConstraintWarning
{
    public string Message
    {
        get;
        init;
    } = string.Empty;


    public List<string> BlockedPlayers
    {
        get;
        init;
    } = new List<string>();

}
