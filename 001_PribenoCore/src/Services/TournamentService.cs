/*
 * Drives a tournament from one round to the next. GenerateNextRound checks the tournament state
 * and license, picks a pairing engine by mode and pairing method, stamps the configured bye value
 * onto bye pairings and advances CurrentRound. GenerateAllRRRounds builds a whole round-robin
 * schedule in one call instead. Results come back through SaveResult, which either replays every
 * round through RecalculateScoresAndColors or adjusts only the two players involved. GetStandings
 * sorts on Points and on tiebreak fields stored on each player, so it reflects whatever the last
 * score and tiebreaker recalculation left there. FindRematches and UpdateOpponentHistory read the
 * same pairing data, keyed by player Id.
 */
using Pribeno.Core.Engines;
using Pribeno.Core.Fide;
using Pribeno.Core.Importer;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Core.Tiebreakers;

namespace Pribeno.Core.Services
{
    /// <summary>
    /// Orchestrator for tournament round generation, result entry, and standings calculation.
    /// Coordinates between pairing engines, result adapters, and tiebreaker calculations.
    /// </summary>
    public class TournamentService
    {
        /// <summary>
        /// Engine instances are created once per service and reused for every round this service
        /// generates.
        /// </summary>
        private readonly BbpPairingEngine _bbpEngine = new();
        private readonly RoundRobinPairingEngine _rrEngine = new();
        private readonly RandomPairingEngine _randomEngine = new();
        private readonly SerpentinePairingEngine _serpentineEngine = new();

        /// <summary>
        /// Generates the next round of pairings for a Swiss tournament.
        /// </summary>
        /// <param name="tournament">The tournament data.</param>
        /// <param name="players">The list of tournament players.</param>
        /// <param name="allowRematch">Allow rematches between players (used after the round limit is reached).</param>
        /// <returns>The new round with pairings.</returns>
        public Round GenerateNextRound(Tournament tournament, List<TournamentPlayer> players, bool allowRematch = false)
        {
            if (tournament.IsFinished)
                throw new InvalidOperationException(Labels.CannotGenerateRoundTournamentFinished);

            // Example: with TotalRounds 7 and CurrentRound 7, generation stops here before any
            // state is touched.
            if (tournament.CurrentRound >= tournament.TotalRounds)
                throw new InvalidOperationException(Labels.CannotGenerateRoundAllRoundsPlayed);

            // Check if current round is complete
            var currentRoundObj = tournament.Rounds.FirstOrDefault(r => r.RoundNumber == tournament.CurrentRound);
            // A missing round object (for instance CurrentRound 0 before the first round) does not
            // match the property pattern, so the first round can always be generated.
            if (currentRoundObj is { IsComplete: false })
                throw new InvalidOperationException($"Round {tournament.CurrentRound} ({Labels.RoundStatusInProgress}). {Labels.CannotGenerateRoundMissingPairings}");

            // Enforce license restrictions based on the selected pairing algorithm / mode.
            EnforcePairingLicense(tournament);

            // The license check runs before this point, so a refused algorithm leaves CurrentRound
            // and the tournament untouched.
            var nextRoundNumber = tournament.CurrentRound + 1;
            var round = new Round
            {
                TournamentId = tournament.Id,
                RoundNumber = nextRoundNumber,
                Date = DateTime.Today
            };

            List<Pairing> pairings;

            // Mode is tested before PairingMethod, so in round-robin mode the selected Swiss
            // pairing method is ignored and allowRematch has no effect.
            if (tournament.Mode == TournamentMode.RoundRobin)
            {
                // Round-robin mode uses the dedicated circle pairing engine.
                pairings = _rrEngine.GenerateRound(
                    players, 0, nextRoundNumber,
                    tournament.IsDoubleRoundRobin, tournament.RrPairingSystem);
            }
            else if (tournament.PairingMethod == PairingMethod.Manual)
            {
                // Manual mode: return an empty list – user pairs all players individually
                pairings = new List<Pairing>();
            }
            else
            {
                // Swiss mode uses the selected algorithm
                pairings = tournament.PairingMethod switch
                {
                    PairingMethod.Random => _randomEngine.GenerateRound(players, 0),
                    PairingMethod.Serpentine => _serpentineEngine.GenerateRound(players, 0, nextRoundNumber),
                    PairingMethod.Burstein => _bbpEngine.GenerateRound(players, 0, nextRoundNumber, tournament.FirstRoundColor, tournament.TotalRounds, tournament.Rounds, BbpSystem.Burstein, allowRematch),
                    _ => _bbpEngine.GenerateRound(players, 0, nextRoundNumber, tournament.FirstRoundColor, tournament.TotalRounds, tournament.Rounds, BbpSystem.Dutch, allowRematch)
                };
            }

            // Apply the tournament's configured bye score to all generated bye pairings
            ApplyByeValue(pairings, tournament.ByeValue);

            // The new round is returned but not added to tournament.Rounds here; the caller has to
            // store it, or later rounds and FindRematches will not see it.
            round.Pairings = pairings;
            // CurrentRound advances only after the engine has returned, so an engine exception
            // leaves the round counter unchanged.
            tournament.CurrentRound = nextRoundNumber;

            return round;
        }

        /// <summary>
        /// Throws a <see cref="LicenseViolationException"/> if the current license does not permit
        /// the pairing algorithm selected for this tournament.
        /// Double round-robin, Serpentine, Burstein and Manual pairing require a licensed feature.
        /// </summary>
        private static void EnforcePairingLicense(Tournament tournament)
        {
            // Refusal is reported only by throwing; a normal return means generation may go ahead.
            var lic = LicenseService.Instance;

            if (tournament.Mode == TournamentMode.RoundRobin)
            {
                // Single round-robin is always allowed; double round-robin needs its feature.
                if (tournament.IsDoubleRoundRobin
                    && !lic.IsFeatureEnabled(Feature.DoubleRoundRobin))
                {
                    throw new LicenseViolationException(Feature.DoubleRoundRobin, LicenseViolationReason.NotLicensed);
                }
                // Round-robin tournaments return before the switch, so the Serpentine, Burstein
                // and Manual checks never apply to them.
                return;
            }

            // Swiss mode: Dutch and Random pairing are always allowed.
            switch (tournament.PairingMethod)
            {
                // Each case matches only when the feature is missing; a licensed Serpentine,
                // Burstein or Manual method falls through to the default arm and returns normally.
                case PairingMethod.Serpentine when !lic.IsFeatureEnabled(Feature.Serpentine):
                    throw new LicenseViolationException(Feature.Serpentine, LicenseViolationReason.NotLicensed);
                case PairingMethod.Burstein when !lic.IsFeatureEnabled(Feature.BursteinPairing):
                    throw new LicenseViolationException(Feature.BursteinPairing, LicenseViolationReason.NotLicensed);
                case PairingMethod.Manual when !lic.IsFeatureEnabled(Feature.ManualPairing):
                    throw new LicenseViolationException(Feature.ManualPairing, LicenseViolationReason.NotLicensed);
                default:
                    return;
            }
        }

        /// <summary>
        /// Applies the configured bye value to all bye pairings in the given list.
        /// </summary>
        public static void ApplyByeValue(IEnumerable<Pairing> pairings, double byeValue)
        {
            // The bye result is computed once and assigned to every bye pairing, replacing
            // whatever bye result the engine produced.
            var byeResult = GameResultExtensions.ByeResultFor(byeValue);
            foreach (var pairing in pairings)
            {
                // Pairings whose result is not a bye result are left as they are, so played or
                // pending games keep their current result.
                if (pairing.Result.IsByeResult())
                {
                    pairing.Result = byeResult;
                }
            }
        }

        /// <summary>
        /// Generates ALL rounds for a Round-Robin tournament upfront.
        /// </summary>
        /// <returns>All rounds with pairings pre-assigned.</returns>
        public List<Round> GenerateAllRRRounds(Tournament tournament, List<TournamentPlayer> players)
        {
            if (tournament.IsFinished)
                throw new InvalidOperationException(Labels.CannotGenerateRoundTournamentFinished);

            // TotalRounds is overwritten from the player count and the double round-robin flag,
            // replacing any value configured earlier.
            var requiredRounds = RoundRobinPairingEngine.RequiredRounds(players.Count, tournament.IsDoubleRoundRobin);
            tournament.TotalRounds = requiredRounds;

            var rounds = new List<Round>();
            // Round numbers run from 1 to requiredRounds; with zero required rounds the loop is
            // skipped and an empty list is returned.
            for (int r = 1; r <= requiredRounds; r++)
            {
                var round = new Round
                {
                    TournamentId = tournament.Id,
                    RoundNumber = r,
                    Date = DateTime.Today
                };

                var pairings = _rrEngine.GenerateRound(
                    players, 0, r, tournament.IsDoubleRoundRobin, tournament.RrPairingSystem);

                ApplyByeValue(pairings, tournament.ByeValue);
                round.Pairings = pairings;
                rounds.Add(round);
            }

            // CurrentRound jumps straight to the last round, so a later GenerateNextRound call on
            // this tournament throws the all-rounds-played error.
            tournament.CurrentRound = requiredRounds;
            return rounds;
        }

        /// <summary>
        /// Saves a pairing result and updates player scores and color history.
        /// </summary>
        /// <param name="pairing">The pairing to update.</param>
        /// <param name="result">The result of the game.</param>
        /// <param name="players">The players list (needed for score updates).</param>
        /// <param name="allRounds">All rounds including the current one (for recalculation).</param>
        public void SaveResult(Pairing pairing, GameResult result, List<TournamentPlayer> players, List<Round>? allRounds = null)
        {
            // The result is written before any recalculation so the full replay below sees it;
            // allRounds must contain the round that owns this pairing for the new result to count.
            pairing.Result = result;

            if (allRounds != null)
            {
                // The full replay resets every player and rebuilds from scratch, so saving a
                // corrected result twice does not count it twice.
                RecalculateScoresAndColors(players, allRounds);
                return;
            }

            // Fallback: incremental update
            var playerDict = players.ToDictionary(p => p.Id);
            TournamentPlayer? whitePlayer;
            TournamentPlayer? blackPlayer;
            // The incremental path adds on top of the current totals and colours, so it assumes
            // this pairing's result has not been counted before.
            if (pairing.WhitePlayerId.HasValue && playerDict.TryGetValue(pairing.WhitePlayerId.Value, out whitePlayer))
            {
                whitePlayer.Points += result.WhiteScore();
                // A bye scores points for the white-side player but adds no colour, so
                // ColorHistory records only real games.
                if (!pairing.IsBye)
                {
                    whitePlayer.ColorHistory += "W";
                }
            }

            // Unlike the white side, the black side has no bye check and always receives a "B".
            if (pairing.BlackPlayerId.HasValue && playerDict.TryGetValue(pairing.BlackPlayerId.Value, out blackPlayer))
            {
                blackPlayer.Points += result.BlackScore();
                blackPlayer.ColorHistory += "B";
            }

            // Handle bye
            TournamentPlayer? byeReceiver;
            // ReceivedBye is set only from the white side, the side a bye pairing is checked on
            // elsewhere in this class.
            if (result.IsByeResult() && pairing.WhitePlayerId.HasValue && playerDict.TryGetValue(pairing.WhitePlayerId.Value, out byeReceiver))
            {
                byeReceiver.ReceivedBye = true;
            }
        }

        /// <summary>
        /// Recalculates all player scores and color histories from the full round history.
        /// </summary>
        public void RecalculateScoresAndColors(List<TournamentPlayer> players, List<Round> allRounds)
        {
            var playerDict = players.ToDictionary(p => p.Id);

            // Reset scores before recalculation
            foreach (var player in players)
            {
                // All three fields are cleared before the replay; without this, every call would
                // add the whole history again on top of old totals.
                player.Points = 0;
                player.ColorHistory = string.Empty;
                player.ReceivedBye = false;
            }

            // Replaying in ascending round number keeps ColorHistory in playing order. Example:
            // white in round 1, a bye in round 2, black in round 3 gives "WB".
            foreach (var round in allRounds.OrderBy(r => r.RoundNumber))
            {
                foreach (var pairing in round.Pairings)
                {
                    // Pending games are skipped entirely, so they add neither points nor a colour
                    // letter.
                    if (pairing.Result == GameResult.Ongoing) continue;

                    if (pairing.WhitePlayerId.HasValue && playerDict.TryGetValue(pairing.WhitePlayerId.Value, out var whitePlayer))
                    {
                        whitePlayer.Points += pairing.Result.WhiteScore();
                        if (!pairing.IsBye)
                        {
                            whitePlayer.ColorHistory += "W";
                        }

                        // IsBye decides the colour letter while IsByeResult decides the bye flag;
                        // both are checked because they are separate properties of the pairing.
                        if (pairing.Result.IsByeResult())
                        {
                            whitePlayer.ReceivedBye = true;
                        }
                    }

                    // A player Id not found in the list is skipped without error, which also
                    // covers pairings with an empty side.
                    if (pairing.BlackPlayerId.HasValue && playerDict.TryGetValue(pairing.BlackPlayerId.Value, out var blackPlayer))
                    {
                        blackPlayer.Points += pairing.Result.BlackScore();
                        blackPlayer.ColorHistory += "B";
                    }
                }
            }
        }

        /// <summary>
        /// Recalculates all buchholz/tiebreaker scores for the given players.
        /// </summary>
        public void RecalculateTiebreakers(Tournament tournament, List<TournamentPlayer> players)
        {
            // Only rounds marked complete feed the tiebreakers, so a partly entered round does not
            // shift Buchholz or similar values.
            var completedRounds = tournament.Rounds.Where(r => r.IsComplete).ToList();
            TiebreakerCalculator.Recalculate(players, completedRounds, tournament.TiebreakUnplayedMode, tournament.TotalRounds);
        }

        /// <summary>
        /// Updates the opponent history for all players from a list of pairings.
        /// </summary>
        public void UpdateOpponentHistory(List<Pairing> pairings, List<TournamentPlayer> players)
        {
            var playerDict = players.ToDictionary(p => p.Id);

            // Byes and pairings missing either side are skipped; each real game is recorded in
            // both directions, so each player lists the other.
            foreach (var pairing in pairings.Where(p => !p.IsBye))
            {
                if (!pairing.WhitePlayerId.HasValue || !pairing.BlackPlayerId.HasValue) continue;

                if (playerDict.TryGetValue(pairing.WhitePlayerId.Value, out var whitePlayer))
                {
                    whitePlayer.AddOpponent(pairing.BlackPlayerId.Value);
                }

                if (playerDict.TryGetValue(pairing.BlackPlayerId.Value, out var blackPlayer))
                {
                    blackPlayer.AddOpponent(pairing.WhitePlayerId.Value);
                }
            }
        }

        /// <summary>
        /// Finds pairings in <paramref name="newPairings"/> that are rematches from previous rounds.
        /// </summary>
        public static List<Pairing> FindRematches(IEnumerable<Pairing> newPairings, IEnumerable<Round> previousRounds)
        {
            // Pairs are stored in canonical order so colour does not matter. Example: white 7
            // against black 3 in an earlier round and white 3 against black 7 now both become (3,
            // 7) and count as a rematch.
            var historySet = new HashSet<(int, int)>();
            foreach (var round in previousRounds)
            {
                foreach (var p in round.Pairings)
                {
                    // Every earlier pairing with two players counts as a meeting, whatever its
                    // result, including games not yet played.
                    if (p.WhitePlayerId.HasValue && p.BlackPlayerId.HasValue)
                        historySet.Add(CanonicalPair(p.WhitePlayerId.Value, p.BlackPlayerId.Value));
                }
            }
            return newPairings
                .Where(p => p.WhitePlayerId.HasValue && p.BlackPlayerId.HasValue
                         && historySet.Contains(CanonicalPair(p.WhitePlayerId.Value, p.BlackPlayerId.Value)))
                .ToList();
        }
        /// <summary>
        /// Puts the smaller Id first so a pair is independent of which player had white; equal Ids
        /// give (a, a).
        /// </summary>
        internal static (int, int) CanonicalPair(int a, int b) => a < b ? (a, b) : (b, a);

        /// <summary>
        /// Gets the standings sorted by Points, then by configured tiebreakers.
        /// </summary>
        public List<TournamentPlayer> GetStandings(Tournament tournament, List<TournamentPlayer> players)
        {
            // A null tiebreaker list is treated as empty, which leaves only Points and
            // StartingRank as sort keys.
            var tiebreakersConfigured = tournament.Tiebreakers ?? new List<TiebreakerType>();
            
            // Direct Encounter cannot be expressed as a per-player sort key.
            // Remove it from the configured tiebreakers and handle it separately in a post-sort pass.
            var tiebreakers = tiebreakersConfigured
                .Where(t => t != TiebreakerType.DirectEncounter)
                .ToList();

            // The completed-round list is used only by the Direct Encounter pass below.
            bool hasDirectEncounter = tiebreakersConfigured.Contains(TiebreakerType.DirectEncounter);
            var completedRounds = tournament.Rounds.Where(r => r.IsComplete).ToList();

            // Withdrawn players are left out of the standings altogether.
            var orderedQuery = players
                .Where(p => !p.IsWithdrawn)
                .OrderByDescending(p => p.Points);

            foreach (var tiebreaker in tiebreakers)
            {
                // Each lambda captures its own tiebreaker because a foreach variable is fresh on
                // every iteration; keys apply in configured order, and nothing is evaluated until
                // ToList runs.
                orderedQuery = orderedQuery.ThenByDescending(p => GetTiebreakerValue(p, tiebreaker));
            }

            // Always use starting rank as the final tiebreaker (regardless of configured list).
            // This ensures players with equal scores are ranked by their original seed position.
            var standings = orderedQuery
                .ThenBy(p => p.StartingRank)
                .ToList();

            // FIDE Art. 9.2.2 — Direct Encounter applies only to score tie-brackets where
            // the encounter is "complete" (each player has played all the others in this bracket).
            // Apply DE in a pass within each score tie-group when configured and DE was among
            // the configured tiebreakers.
            if (hasDirectEncounter && completedRounds.Count > 0)
            {
                // Direct Encounter is skipped when no round is complete, and the order built above
                // is returned as is.
                return ApplyDirectEncounterPass(standings, tiebreakers, completedRounds);
            }

            return standings;
        }

        /// <summary>
        /// Post-sort pass: within maximal runs of players with equal <see cref="TournamentPlayer.Points"/>
        /// and equal value on every configured non-DE tiebreaker, re-sort by Direct Encounter when applicable.
        /// </summary>
        private List<TournamentPlayer> ApplyDirectEncounterPass(
            List<TournamentPlayer> standings,
            List<TiebreakerType> tiebreakers,
            List<Round> completedRounds)
        {
            // The result is rebuilt in the same order as standings, with only the players inside
            // each tied run reordered.
            var result = new List<TournamentPlayer>(standings.Count);

            int idx = 0;
            while (idx < standings.Count)
            {
                // Find the maximal run of players tied on Points + all non-DE tiebreakers.
                int runEnd = idx + 1;
                // Each candidate is compared with the first player of the run; because standings
                // are already sorted by the same keys, tied players sit next to each other. Exact
                // equality is used, so values differing in any digit split the run.
                while (runEnd < standings.Count && AreTied(standings[idx], standings[runEnd], tiebreakers))
                {
                    runEnd++;
                }

                int runLen = runEnd - idx;
                // A player tied with nobody is copied through unchanged.
                if (runLen <= 1)
                {
                    result.Add(standings[idx]);
                }
                else
                {
                    // Example: three players on 5 points with equal values on every configured
                    // tiebreaker form one bracket of length 3.
                    var bracket = standings.GetRange(idx, runLen);
                    var bracketIds = bracket.Select(bp => bp.Id).ToList();

                    // Compute per-player DE score; only if the bracket is fully played-out.
                    bool applicable = TiebreakerCalculator.IsDirectEncounterApplicable(bracketIds, completedRounds, false);
                    foreach (var bp in bracket)
                    {
                        // DirectEncounterScore is written onto the player objects themselves, and
                        // reset to 0 when the bracket does not qualify, so no stale value stays
                        // from an earlier call.
                        bp.DirectEncounterScore = applicable
                            ? TiebreakerCalculator.CalcDirectEncounter(bp.Id, bracketIds, completedRounds, false)
                            : 0;
                    }

                    // When Direct Encounter does not apply, the bracket keeps its incoming order,
                    // which is already by StartingRank because its members tie on every earlier
                    // key.
                    if (applicable)
                    {
                        // Stable sort: DE desc, then StartingRank asc.
                        bracket = bracket
                            .OrderByDescending(bp => bp.DirectEncounterScore)
                            .ThenBy(bp => bp.StartingRank)
                            .ToList();
                    }

                    result.AddRange(bracket);
                }

                // Scanning continues right after the run, so every player is added exactly once.
                idx = runEnd;
            }

            return result;
        }

        /// <summary>
        /// Compares two players on Points + every configured non-DE tiebreaker.
        /// Used for score-tie-bracket detection.
        /// </summary>
        private bool AreTied(TournamentPlayer a, TournamentPlayer b, List<TiebreakerType> tiebreakers)
        {
            // Like the sort above, this compares with exact equality and no tolerance.
            if (a.Points != b.Points) return false;
            foreach (var t in tiebreakers)
            {
                // Both players are read through the same mapping as the sort, so a run here
                // matches the players the sort left in StartingRank order.
                if (GetTiebreakerValue(a, t) != GetTiebreakerValue(b, t)) return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the tiebreaker value for a specific tiebreaker type.
        /// </summary>
        public static double GetTiebreakerValue(TournamentPlayer tp, TiebreakerType type)
        {
            // Berger reads the same field as SonnebornBerger, and any type without its own arm,
            // including DirectEncounter, yields 0 for every player, so it never changes the order.
            return type switch
            {
                TiebreakerType.BuchholzFull => tp.BuchholzFull,
                TiebreakerType.BuchholzCut1 => tp.BuchholzCut1,
                TiebreakerType.BuchholzCut2 => tp.BuchholzCut2,
                TiebreakerType.SonnebornBerger => tp.SonnebornBerger,
                TiebreakerType.Berger => tp.SonnebornBerger,
                TiebreakerType.NumberOfWins => tp.Wins,
                TiebreakerType.Cumulative => tp.Cumulative,
                TiebreakerType.AverageOpponent => tp.AverageOpponentRating,
                TiebreakerType.PerformanceRating => tp.PerformanceRating,
                TiebreakerType.MedianBuchholz => tp.MedianBuchholz,
                TiebreakerType.DoubleBuchholz => tp.DoubleBuchholz,
                TiebreakerType.Koya => tp.Koya,
                _ => 0
            };
        }
    }
}
