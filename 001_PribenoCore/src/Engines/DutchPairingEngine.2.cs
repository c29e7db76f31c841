/*
 * Builds one round of Swiss-style pairings from tournament players and checks whether any player
 * has run out of new opponents. GenerateRound filters and ranks the active players, sets one aside
 * for a bye when the count is odd, and hands the rest to PairGroup. PairGroup walks the score
 * groups from highest to lowest and carries unpaired players down into the next group. Each group
 * is split into an upper and a lower half and matched by a backtracking search that first forbids
 * rematches and then allows them. Colours come from ShouldBeWhite, which reads the round number
 * and first-round rule stored by GenerateRound, so those fields are set before any pairing is
 * created.
 */
using Pribeno.Core.Models;

namespace Pribeno.Core.Engines
{
    /// <summary>
    /// Keeps the current round number and first-round colour rule as instance fields that
    /// GenerateRound overwrites on every call.
    /// </summary>
    public class DutchPairingEngine
    {
        // Set at the start of GenerateRound, used by colour assignment logic
        private int _roundNumber = 1;
        /// <summary>
        /// Never holds Random after GenerateRound runs, because Random is mapped to White there.
        /// </summary>
        private FirstRoundColorRule _firstRoundColor = FirstRoundColorRule.White;

        public List<Pairing> GenerateRound(List<TournamentPlayer> players, int roundId, int roundNumber, FirstRoundColorRule firstRoundColor = FirstRoundColorRule.White)
        {
            _roundNumber = roundNumber;
            // Random is treated as White, so first-round colours come out the same on every run.
            _firstRoundColor = firstRoundColor == FirstRoundColorRule.Random ? FirstRoundColorRule.White : firstRoundColor;

            // Ranks by points, then rating with a missing rating counted as 0, then by lower
            // starting rank; this order decides who the bye candidate falls back to.
            var active = players
                .Where(p => !p.IsWithdrawn && !p.IsAbsent)
                .OrderByDescending(p => p.Points)
                .ThenByDescending(p => p.RatingAtStart ?? 0)
                .ThenBy(p => p.StartingRank)
                .ToList();

            var pairings = new List<Pairing>();
            var playedThisRound = new HashSet<int>();
            int boardNum = 1;

            TournamentPlayer? byePlayer = null;
            // An odd number of active players leaves one without an opponent, so exactly one bye
            // is given.
            if (active.Count % 2 == 1)
            {
                byePlayer = FindByeCandidate(active);
                // Adding the bye player here keeps them out of toPair and also makes the search
                // skip them, since this set becomes the excluded set.
                playedThisRound.Add(byePlayer.Id);
            }

            var toPair = active.Where(p => !playedThisRound.Contains(p.Id)).ToList();

            // playedThisRound is shared with PairGroup, which adds every newly paired player to
            // it.
            pairings.AddRange(PairGroup(toPair, playedThisRound, roundId, ref boardNum));

            if (byePlayer != null)
            {
                // The bye takes the board number after all games, records the player as White with
                // no Black player, and is marked with the Bye result.
                pairings.Add(new Pairing
                {
                    RoundId = roundId,
                    BoardNumber = boardNum++,
                    WhitePlayerId = byePlayer.Id,
                    WhitePlayer = byePlayer,
                    BlackPlayerId = null,
                    Result = GameResult.Bye
                });
            }

            return pairings;
        }

        private List<Pairing> PairGroup(
            List<TournamentPlayer> players,
            HashSet<int> excluded,
            int roundId,
            ref int boardNum)
        {
            var pairings = new List<Pairing>();

            // Players are grouped by exact points value, highest group first.
            var scoreGroups = players
                .GroupBy(p => p.Points)
                .OrderByDescending(g => g.Key)
                .ToList();

            var floaters = new List<TournamentPlayer>();

            foreach (var group in scoreGroups)
            {
                var sortedGroup = group
                    .OrderByDescending(p => p.RatingAtStart ?? 0)
                    .ThenBy(p => p.StartingRank)
                    .ToList();
                // Unpaired players from higher groups stay at the front of floaters, ahead of this
                // group's players, so they are matched against this group.
                floaters.AddRange(sortedGroup);

                var groupPairings = PairSubGroup(floaters, excluded, roundId, ref boardNum);
                pairings.AddRange(groupPairings);
                // Paired players leave floaters and join excluded, so only unpaired ones carry
                // down to the next group.
                foreach (var pairing in groupPairings)
                {
                    if (pairing.WhitePlayerId.HasValue)
                    {
                        floaters.RemoveAll(p => p.Id == pairing.WhitePlayerId.Value);
                        excluded.Add(pairing.WhitePlayerId.Value);
                    }
                    if (pairing.BlackPlayerId.HasValue)
                    {
                        floaters.RemoveAll(p => p.Id == pairing.BlackPlayerId.Value);
                        excluded.Add(pairing.BlackPlayerId.Value);
                    }
                }
            }

            // Players still unpaired after the last group are paired in list order, with no
            // rematch check. toPair has an even count and each pairing removes two players, so no
            // one is left over here.
            while (floaters.Count >= 2)
            {
                var p1 = floaters[0];
                var p2 = floaters[1];
                // The forceColors overload calls the main one with offset 0, so colours come from
                // ShouldBeWhite with no board-based flip.
                var pairing = CreatePairing(p1, p2, roundId, boardNum, forceColors: true);
                pairings.Add(pairing);
                boardNum++;
                // Index 1 is removed before index 0 so the first removal does not shift the second
                // player.
                floaters.RemoveAt(1);
                floaters.RemoveAt(0);
            }

            return pairings;
        }

        // Pairs the upper half against the lower half, avoiding rematches where possible
        private List<Pairing> PairSubGroup(List<TournamentPlayer> group, HashSet<int> excluded, int roundId, ref int boardNum)
        {
            if (group.Count < 2)
                return new List<Pairing>();

            // For 5 players, half is 2, so upper holds the first 2 and lower holds the other 3,
            // leaving one lower player unmatched.
            int half = group.Count / 2;
            var upper = group.Take(half).ToList();
            var lower = group.Skip(half).ToList();

            bool odd = group.Count % 2 == 1;
            var result = new List<Pairing>();
            var matched = new bool[lower.Count];
            int savedBoardNum = boardNum;
            int leftoverCount = 0;

            // The first pass forbids rematches. If it fails, the partial results, board number,
            // match flags and leftover count are all reset before retrying.
            if (!FindNoRematchMatching(upper, lower, matched, excluded, 0, result, roundId, ref boardNum, false, odd, ref leftoverCount))
            {
                result.Clear();
                boardNum = savedBoardNum;
                Array.Clear(matched);
                leftoverCount = 0;
                // The second pass allows rematches and its result is ignored. If it still fails,
                // backtracking has removed every pairing, so result is empty and the whole group
                // stays in floaters.
                FindNoRematchMatching(upper, lower, matched, excluded, 0, result, roundId, ref boardNum, true, odd, ref leftoverCount);
            }
            return result;
        }

        private bool FindNoRematchMatching(
            List<TournamentPlayer> upper,
            List<TournamentPlayer> lower,
            bool[] matched,
            HashSet<int> excluded,
            int ui,
            List<Pairing> pairings,
            int roundId,
            ref int boardNum,
            bool allowRepeats,
            bool oddGroup,
            ref int leftoverCount)
        {
            // Success once every upper player has been paired, skipped as excluded, or left out as
            // the one allowed leftover.
            if (ui == upper.Count)
                return true;

            var u = upper[ui];
            if (excluded.Contains(u.Id))
                return FindNoRematchMatching(upper, lower, matched, excluded, ui + 1,
                    pairings, roundId, ref boardNum, allowRepeats, oddGroup, ref leftoverCount);

            // Built once per upper player so each lower candidate is checked against a set.
            var uOpponents = u.GetOpponentIds().ToHashSet();

            for (int li = 0; li < lower.Count; li++)
            {
                // A lower player already taken in this search, or paired earlier this round,
                // cannot be used.
                if (matched[li] || excluded.Contains(lower[li].Id)) continue;

                if (!allowRepeats && uOpponents.Contains(lower[li].Id))
                    continue;

                matched[li] = true;
                int savedBoardNum = boardNum;
                // The upper index is passed as the colour offset, so in round 1 the configured
                // colour alternates between boards 0, 1, 2 and so on.
                pairings.Add(CreatePairing(u, lower[li], roundId, boardNum++, ui));

                if (FindNoRematchMatching(upper, lower, matched, excluded, ui + 1,
                    pairings, roundId, ref boardNum, allowRepeats, oddGroup, ref leftoverCount))
                    return true;

                // Undoes this choice, including the board number, before trying the next lower
                // player.
                pairings.RemoveAt(pairings.Count - 1);
                boardNum = savedBoardNum;
                matched[li] = false;
            }

            // In an odd group, at most one upper player may stay unpaired per search; they remain
            // in floaters for the next group.
            if (oddGroup && leftoverCount == 0)
            {
                leftoverCount++;
                if (FindNoRematchMatching(upper, lower, matched, excluded, ui + 1,
                    pairings, roundId, ref boardNum, allowRepeats, oddGroup, ref leftoverCount))
                    return true;
                leftoverCount--;
            }

            return false;
        }

        private Pairing CreatePairing(TournamentPlayer p1, TournamentPlayer p2,
            int roundId, int board, int colorBiasOffset = 0)
        {
            bool p1IsWhite = ShouldBeWhite(p1, p2, colorBiasOffset);
            return new Pairing
            {
                RoundId = roundId,
                BoardNumber = board,
                WhitePlayerId = p1IsWhite ? p1.Id : p2.Id,
                WhitePlayer = p1IsWhite ? p1 : p2,
                BlackPlayerId = p1IsWhite ? p2.Id : p1.Id,
                BlackPlayer = p1IsWhite ? p2 : p1,
                Result = GameResult.Ongoing
            };
        }

        private Pairing CreatePairing(TournamentPlayer p1, TournamentPlayer p2,
            int roundId, int board, bool forceColors)
        {
            return CreatePairing(p1, p2, roundId, board);
        }

        private bool ShouldBeWhite(TournamentPlayer p1, TournamentPlayer p2, int colorBiasOffset = 0)
        {
            // Apply configured first-round colour balance
            if (_roundNumber == 1)
            {
                // In round 1 only the configured rule and board parity decide colours; any rule
                // other than White gives p1 Black.
                bool p1GetsWhite = _firstRoundColor == FirstRoundColorRule.White;
                // For boards: colorBiasOffset 0 = p1 gets the configured colour, 1 = reversed
                bool flip = colorBiasOffset % 2 == 1;
                if (flip) return !p1GetsWhite;
                return p1GetsWhite;
            }

            int p1Bal = p1.ColorBalance;
            int p2Bal = p2.ColorBalance;

            // Example: p1 last played White with balance 1 and p2 has balance 0, so p1MustBlack is
            // true and p1 gets Black.
            bool p1MustBlack = p1.LastColor == 'W' && p1Bal > 0;
            bool p2MustBlack = p2.LastColor == 'W' && p2Bal > 0;

            if (p1MustBlack && !p2MustBlack) return false;
            if (!p1MustBlack && p2MustBlack) return true;

            // The player with the lower colour balance gets White.
            if (p1Bal < p2Bal) return true;
            if (p2Bal < p1Bal) return false;

            if (p1.Points > p2.Points) return true;
            if (p2.Points > p1.Points) return false;

            // Equal points and ratings give White to p1.
            return (p1.RatingAtStart ?? 0) >= (p2.RatingAtStart ?? 0);
        }

        private TournamentPlayer FindByeCandidate(List<TournamentPlayer> players)
        {
            // Picks the lowest-scored player without a previous bye, breaking ties by the highest
            // starting rank number. If everyone has had a bye, it takes the last player, who is
            // lowest in the ranking order.
            return players.Where(p => !p.ReceivedBye)
                .OrderBy(p => p.Points)
                .ThenByDescending(p => p.StartingRank)
                .FirstOrDefault() ?? players.Last();
        }

        public RoundConstraintWarning? CheckConstraints(List<TournamentPlayer> players)
        {
            var active = players
                .Where(p => !p.IsWithdrawn && !p.IsAbsent)
                .ToList();

            var blocked = new List<string>();

            foreach (var player in active)
            {
                // Counts active opponents this player has not met; zero means any pairing for them
                // is a rematch.
                var unplayedOpponents = active.Count(p => p.Id != player.Id && !player.GetOpponentIds().Contains(p.Id));
                if (unplayedOpponents == 0)
                    blocked.Add(player.Player.FullName);
            }

            // Returns null when every active player still has an unplayed opponent.
            if (blocked.Count == 0) return null;

            return new RoundConstraintWarning
            {
                BlockedPlayers = blocked,
                Message = blocked.Count == 1
                    ? $"Player '{blocked[0]}' has already played everyone — a rematch will be forced."
                    : $"{blocked.Count} players have already played everyone.\nSwiss pairing may not be possible.\nConsider using Round Robin instead."
            };
        }
    }

    /// <summary>
    /// Carries the names of players with no unplayed active opponent, plus a message that changes
    /// wording for one player versus several.
    /// </summary>
    public class RoundConstraintWarning
    {
        public string Message { get; init; } = string.Empty;
        public List<string> BlockedPlayers { get; init; } = new();
    }
}
