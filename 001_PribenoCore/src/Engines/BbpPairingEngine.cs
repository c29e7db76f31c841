/*
 * Pairs one Swiss round by turning tournament players and completed rounds into a TRF model,
 * running the external BBPP binary on a temporary file and converting its (white, black) number
 * pairs back into Pairing rows. GenerateRound drives the flow: it locates the binary, gives the
 * eligible players sequential numeric IDs, calls BuildTrfTournament, which relies on
 * BuildRoundData for per-round history and for anchor cards of non-eligible players, and finally
 * calls BuildPairingsFromRaw. The idMap built in GenerateRound is the only way back from BBPP
 * numbers to players. LastEngineUsed and LastError describe the most recent call, and _fallback
 * serves the missing-binary and failure paths when allowRematchFallback is true.
 */
using Pribeno.Core.Fide;
using Pribeno.Core.Localization;
using Pribeno.Core.Models;

namespace Pribeno.Core.Engines;

/// <summary>
/// FIDE-certified Swiss pairing engine backed by the BbpPairings (BBP)
/// executable, with the legacy <see cref="DutchPairingEngine"/> as an
/// optional fallback.
/// <para />
/// Behaviour:
/// 1. Resolve the BBPP binary path via <see cref="BbpBinaryLocator"/>.
///    If it is missing, fail unless the caller allows the fallback to
///    <see cref="DutchPairingEngine"/>.
/// 2. Build a <see cref="TrfTournament"/> from the supplied players and
///    historical rounds.
/// 3. Write it to a temp <c>.trf</c> file, invoke BBPP against it and
///    turn the resulting pairs into boards in BBPP's order.
/// 4. Surface the error message via <see cref="LastError"/> when BBPP
///    cannot produce a valid pairing.
/// </summary>
public sealed class BbpPairingEngine
{
    /// <summary>
    /// Returns true when the certified BBPP binary is reachable on this
    /// machine which is the gate that controls whether the UI should
    /// display the "Certified" indicator in the Pairing view.
    /// </summary>
    public static bool IsCertifiedBinaryAvailable() => BbpBinaryLocator.Locate() != null;

    /// <summary>
    /// Last engine actually invoked. The UI surfaces this in the Pairing
    /// view so the user can see whether the FIDE-certified path was used
    /// or the in-app legacy fallback fired.
    /// </summary>
    public PairingEngineKind LastEngineUsed { get; private set; }

    /// <summary>
    /// Last error message produced by the certified pipeline, if any.
    /// Cleared at the start of each generate call. Useful for surfacing
    /// "BBPP unavailable, fell back to legacy" toasts in the UI.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Returns the new round's boards, or throws PairingEngineFailedException or
    /// NoValidPairingException when BBPP is unavailable or fails and allowRematchFallback is false.
    /// With the flag true, every failure is routed to the Dutch fallback instead, which receives
    /// the full players list rather than the filtered one.
    /// </summary>
    public List<Pairing> GenerateRound(
        List<TournamentPlayer> players,
        int roundId,
        int roundNumber,
        FirstRoundColorRule firstRoundColor = FirstRoundColorRule.White,
        int totalRounds = 9,
        IReadOnlyList<Round>? completedRounds = null,
        BbpSystem system = BbpSystem.Dutch,
        bool allowRematchFallback = false)
    {
        // Reset first so a message from an earlier call never survives into a successful one.
        LastError = null;
        var binaryPath = BbpBinaryLocator.Locate();
        if (binaryPath == null)
        {
            LastError = Strings.Engine_BbpppNotFoundUsingFallback();
            if (!allowRematchFallback)
            {
                // Defense-in-depth: refuse to silently swap engines when
                // the binary is missing. The orchestrator should have
                // gated this on IsCertifiedBinaryAvailable, but if a
                // caller invokes us directly we still fail loudly.
                LastEngineUsed = PairingEngineKind.None;
                throw new PairingEngineFailedException(LastError);
            }
            LastEngineUsed = PairingEngineKind.Fallback;
            // The fallback never sees completedRounds or totalRounds, only the first-round colour
            // rule.
            return _fallback.GenerateRound(players, roundId, roundNumber, firstRoundColor);
        }

        // Withdrawn and absent players are left out; a missing rating sorts as 0, and StartingRank
        // breaks ties, so ratings 2100, 1900 and null give BBPP IDs 1, 2 and 3.
        var eligible = players
            .Where(p => !p.IsWithdrawn && !p.IsAbsent)
            .OrderByDescending(p => p.RatingAtStart ?? 0)
            .ThenBy(p => p.StartingRank)
            .ToList();

        // With fewer than two players nothing is paired and BBPP is not run; LastEngineUsed keeps
        // the value from the previous call on this path.
        if (eligible.Count < 2)
            return new List<Pairing>();

        // Build BBPP-friendly numeric IDs from the sorted order; the
        // engine itself only cares about unique non-zero numbers per player.
        var idMap = new Dictionary<int, TournamentPlayer>();
        var reverseMap = new Dictionary<int, int>(); // tournament player id -> BBPP numeric ID
        for (int i = 0; i < eligible.Count; i++)
        {
            // IDs start at 1 because BBPP's output uses 0 in the black column to mean a bye.
            var bbpId = i + 1;
            idMap[bbpId] = eligible[i];
            reverseMap[eligible[i].Id] = bbpId;
        }

        // Build the TRF tournament model. completedRounds is required so
        // BBPP can reason about prior opponents, scores and colors.
        var trf = BuildTrfTournament(eligible, players, reverseMap, roundNumber, totalRounds,
            firstRoundColor, completedRounds);

        // Pipe the TRF through files rather than stdin/stdout to keep
        // BBPP's stdout free of progress UI.
        var tempDir = Path.Combine(Path.GetTempPath(), Strings.Bbp_TempFolderName());
        Directory.CreateDirectory(tempDir);
        // Each call gets its own GUID-based names, so concurrent calls do not overwrite each
        // other's input or output.
        var trfPath = Path.Combine(tempDir, string.Concat("pairing_", Guid.NewGuid().ToString("N"), ".trf"));
        var outPath = Path.Combine(tempDir, string.Concat("pairing_", Guid.NewGuid().ToString("N"), ".txt"));
        try
        {
            File.WriteAllBytes(trfPath, TrfWriter.WriteBytes(trf, TrfWriteMode.PairingInput));

            var raw = BbpRunner.Pair(trfPath, outPath, system, binaryPath);
            var pairings = BuildPairingsFromRaw(raw, idMap, roundId);
            // Set only after the raw pairs were converted, so an error in BuildPairingsFromRaw is
            // treated like a BBPP failure.
            LastEngineUsed = PairingEngineKind.Certified;
            return pairings;
        }
        catch (NoValidPairingException ex) when (!allowRematchFallback)
        {
            // This filter is checked before the general one, so the exception is rethrown with its
            // own type and stack; when fallback is allowed, both filters are false and the last
            // catch handles it.
            LastEngineUsed = PairingEngineKind.None;
            // Surface the friendly message via LastError too so
            // callers that catch bypassing and check the engine state
            // still get the message.
            LastError = ex.Message;
            throw;
        }
        catch (Exception ex) when (!allowRematchFallback)
        {
            LastEngineUsed = PairingEngineKind.None;
            LastError = ex.Message;
            // The original exception is kept as the inner exception.
            throw new PairingEngineFailedException(ex.Message, ex);
        }
        catch (Exception ex)
        {
            LastEngineUsed = PairingEngineKind.Fallback;
            LastError = ex.Message;
            // Temporary files are still deleted by the finally block after this fallback runs.
            return _fallback.GenerateRound(players, roundId, roundNumber, firstRoundColor);
        }
        finally
        {
            // Cleanup unless the caller opted into keep-files mode for
            // debugging BBPP behaviour.
            if (!BbpRunner.KeepFiles)
            {
                // A failed delete must not hide the pairing result or the exception in flight, so
                // errors here are ignored.
                try { if (File.Exists(trfPath)) File.Delete(trfPath); } catch { /* swallow */ }
                try { if (File.Exists(outPath)) File.Delete(outPath); } catch { /* swallow */ }
            }
        }
    }


    /// <summary>
    /// Builds the whole TRF input: one card per eligible player, numbered by BBPP ID, followed by
    /// one card per anchor that BuildRoundData created for players who appear only in the history.
    /// </summary>
    private static TrfTournament BuildTrfTournament(
        List<TournamentPlayer> eligible,
        List<TournamentPlayer> allPlayers,
        Dictionary<int, int> reverseMap,
        int roundNumber, int totalRounds, FirstRoundColorRule colorRule,
        IReadOnlyList<Round>? completedRounds = null)
    {
        var roundData = BuildRoundData(eligible, allPlayers, reverseMap, roundNumber, completedRounds,
            out var byePlayers);
        // TotalRounds is never below the round being paired: totalRounds 9 with roundNumber 11
        // gives 11. NumberOfPlayers counts the anchors as well as the eligible players.
        var tournament = new TrfTournament
        {
            Name           = Strings.Trf_TournamentName(),
            NumberOfPlayers= eligible.Count + byePlayers.Count,
            TypeDescription= Strings.Trf_TypeDescription(),
            TotalRounds    = Math.Max(totalRounds, roundNumber),
            // BBPP applies the first-round color rule to every pairing
            // in round 1; later rounds are decided purely by color
            // history (FIDE C.04).
            FirstRoundColorOfRankOne = colorRule == FirstRoundColorRule.Black ? 'b' : 'w'
        };

        // Players sorted by rank/number; round results pulled from history.
        foreach (var player in eligible)
        {
            var bbpId = reverseMap[player.Id];
            var trfPlayer = new TrfPlayer
            {
                StartNo = bbpId,
                Title   = player.Player.Title ?? Strings.Trf_DefaultTitle(),
                Name    = player.Player.LastName + Strings.Trf_NameSeparator() + player.Player.FirstName,
                Rating  = player.RatingAtStart ?? 0,
                Points  = player.Points,
                Rank    = bbpId
            };
            // Every eligible ID has a list, because BuildRoundData creates one for each of them
            // even when there is no history.
            foreach (var (oppIdx, color, result) in roundData[bbpId])
                trfPlayer.Rounds.Add(new TrfRound(oppIdx, color, result));

            tournament.Players.Add(trfPlayer);
        }

        // Anchor cards: players that appear in the history but are not
        // eligible this round are emitted with their full round history
        // so the opponents' records stay consistent for BBPP.
        foreach (var byePlayer in byePlayers)
        {
            // Anchors get no title, and their points are computed from the history rather than
            // read from a player record.
            var trfPlayer = new TrfPlayer
            {
                StartNo = byePlayer.Number,
                Name    = byePlayer.Name,
                Rating  = byePlayer.Rating,
                Rank    = byePlayer.Number
            };
            double points = 0;
            foreach (var (oppIdx, color, result) in roundData[byePlayer.Number])
            {
                trfPlayer.Rounds.Add(new TrfRound(oppIdx, color, result));
                // An anchor with results '1', '=' and 'Z' totals 1.5 points.
                points += CharToScore(result);
            }
            // Score derived from the emitted round results.
            trfPlayer.Points = points;
            tournament.Players.Add(trfPlayer);
        }
        return tournament;
    }

    /// <summary>
    /// Helper record-style tuple per player bye anchor.
    /// </summary>
    private sealed record ByeAnchor(int Number, string Name, int Rating);

    /// <summary>
    /// Pulls round-by-round data from the historical rounds for every
    /// eligible player. Both participants of each pairing receive a
    /// matching round record; players without a pairing row in a round
    /// get an absent ('Z') entry. Returns a map of bbpId → list of
    /// (oppIdx, color, result) tuples.
    /// </summary>
    /// <remarks>
    /// Players that show up in the history without being eligible get
    /// BBPP IDs above the eligible range and are returned as anchors.
    /// </remarks>
    private static Dictionary<int, List<(int oppIdx, char color, char result)>> BuildRoundData(
        List<TournamentPlayer> eligible,
        List<TournamentPlayer> allPlayers,
        Dictionary<int, int> reverseMap,
        int roundNumber,
        IReadOnlyList<Round>? completedRounds,
        out List<ByeAnchor> byePlayers)
    {
        // The out list and the local refer to the same list, so anchors added by the local
        // functions below reach the caller.
        var anchors = new List<ByeAnchor>();
        byePlayers = anchors;
        var data = new Dictionary<int, List<(int, char, char)>>();
        foreach (var p in eligible)
        {
            data[reverseMap[p.Id]] = new();
        }
        if (completedRounds == null) return data;

        var bbpIds = new Dictionary<int, int>(reverseMap); // tournament player id -> BBPP numeric ID
        var byeBbpIdToPlayer = new Dictionary<int, TournamentPlayer>();
        foreach (var p in allPlayers)
        {
            // TryAdd keeps the first player when the same Id appears twice.
            byeBbpIdToPlayer.TryAdd(p.Id, p);
        }
        var nextBbpId = eligible.Count + 1;

        // Returns the ID already assigned to a player, or gives an unseen player the next ID above
        // the eligible range and records an anchor for them. With 10 eligible players, the first
        // unseen player gets 11.
        int ResolveBbpId(int playerId, TournamentPlayer? player)
        {
            if (bbpIds.TryGetValue(playerId, out var id)) return id;
            id = nextBbpId++;
            bbpIds[playerId] = id;
            var known = player ?? byeBbpIdToPlayer.GetValueOrDefault(playerId);
            // When no player record can be found, the name is the unknown-player text followed by
            // the assigned ID.
            var name = known?.Player != null
                ? known.Player.LastName + Strings.Trf_NameSeparator() + known.Player.FirstName
                : Strings.Trf_UnknownPlayer() + id.ToString();
            anchors.Add(new ByeAnchor(id, name, known?.RatingAtStart ?? 0));
            return id;
        }

        // Used for a missing side of a non-bye row. Every call creates a fresh placeholder anchor
        // with rating 0, so placeholders are never shared between rows.
        int NextByeBbpId()
        {
            var id = nextBbpId++;
            anchors.Add(new ByeAnchor(id, Strings.Trf_PlaceholderPlayer() + id.ToString(), 0));
            return id;
        }

        // Each completed round contributes one map of bbpId → entry.
        var past = completedRounds
            .Where(r => r.RoundNumber < roundNumber)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        // There is one map per past round, in the same order as past. A player with no key in a
        // round's map receives an absent entry during the expansion below.
        var roundMaps = new List<Dictionary<int, (int opp, char color, char result)>>();
        foreach (var round in past)
        {
            var rm = new Dictionary<int, (int opp, char color, char result)>();
            roundMaps.Add(rm);
            foreach (var p in round.Pairings)
            {
                // Unfinished games contribute nothing, so both players end up absent ('Z') for
                // that round.
                if (p.Result == GameResult.Ongoing) continue;
                if (p.Result.IsByeResult())
                {
                    // BBPP still needs this entry so cross-round matchups
                    // respect bye history and don't generate a
                    // duplicate bye for the same player.
                    var byeOwner = p.WhitePlayerId ?? p.BlackPlayerId;
                    if (byeOwner.HasValue)
                    {
                        var bbpId = ResolveBbpId(byeOwner.Value, p.WhitePlayer ?? p.BlackPlayer);
                        // A bye has no opponent (0). 'H' is written for a half-point bye and 'U'
                        // for every other bye result, and CharToScore counts 'U' as a full point.
                        rm[bbpId] = (0, '-', p.Result == GameResult.HalfPointBye ? 'H' : 'U');
                    }
                    continue;
                }
                var whiteId = p.WhitePlayerId;
                var blackId = p.BlackPlayerId;
                if (whiteId == null && blackId == null)
                    continue; // rows without any player

                var whiteBbp = whiteId.HasValue
                    ? ResolveBbpId(whiteId.Value, p.WhitePlayer)
                    : NextByeBbpId();
                var blackBbp = blackId.HasValue
                    ? ResolveBbpId(blackId.Value, p.BlackPlayer)
                    : NextByeBbpId();

                // Both sides receive mirrored records: WhiteWinsForfeit gives white '+' and black
                // '-', and BothLoseForfeit gives '-' to both.
                rm[whiteBbp] = (blackBbp, 'w', MapResult(p.Result));
                rm[blackBbp] = (whiteBbp,  'b', InverseMapResult(p.Result));
            }
        }

        // Expand every known BBPP ID with one entry per past round so
        // the trf has the right number of entries regardless of why a
        // player did not receive a visible pairing row.
        var lastBbpId = nextBbpId - 1;
        // IDs 1..lastBbpId cover the eligible players and then all anchors, so every card ends up
        // with exactly one entry per past round.
        for (int r = 1; r <= lastBbpId; r++)
        {
            if (!data.TryGetValue(r, out var list))
                data[r] = list = new List<(int, char, char)>();

            // Anchors get one extra 'Z' for the round being paired, so their card length matches
            // the round count; eligible players get no entry for that round.
            foreach (var rm in roundMaps)
            {
                if (rm.TryGetValue(r, out var entry))
                    list.Add(entry);
                else
                    list.Add((0, '-', 'Z'));
            }

            // Anchors sit out the round being paired.
            if (r > eligible.Count)
                list.Add((0, '-', 'Z'));
        }
        return data;
    }

    /// <summary>
    /// Writes the result from white's side; any result not listed is written as a draw.
    /// </summary>
    private static char MapResult(GameResult r) => r switch
    {
        GameResult.WhiteWins        => '1',
        GameResult.BlackWins        => '0',
        GameResult.Draw             => '=',
        GameResult.WhiteWinsForfeit => '+',
        GameResult.BlackWinsForfeit => '-',
        GameResult.BothLoseForfeit  => '-',
        _                           => '='
    };

    /// <summary>
    /// Mirror image of MapResult from black's side; a result must be handled in both switches for
    /// the two cards to agree.
    /// </summary>
    private static char InverseMapResult(GameResult r) => r switch
    {
        GameResult.BlackWins        => '1',
        GameResult.WhiteWins        => '0',
        GameResult.Draw             => '=',
        GameResult.BlackWinsForfeit => '+',
        GameResult.WhiteWinsForfeit => '-',
        GameResult.BothLoseForfeit  => '-',
        _                           => '='
    };

    /// <summary>
    /// Maps a TRF match-result character back to a 0/0.5/1 score.
    /// '+', '1', 'F' and 'U' count as a full point, '=' and 'H' as half.
    /// </summary>
    private static double CharToScore(char c) => c switch
    {
        '+' or '1' or 'F' or 'U' => 1.0,
        '=' or 'H'               => 0.5,
        _                        => 0.0
    };

    /// <summary>
    /// Real games are numbered first, in BBPP's output order, and byes take the board numbers after
    /// them. Raw [(3,1),(2,0),(4,5)] gives board 1 = 3 vs 1, board 2 = 4 vs 5 and board 3 = a bye
    /// for 2.
    /// </summary>
    private static List<Pairing> BuildPairingsFromRaw(
        List<(int white, int black)> rawPairs,
        Dictionary<int, TournamentPlayer> idMap,
        int roundId)
    {
        // Boards are numbered in the order BBPP emitted the pairs.
        var paired = new List<Pairing>();

        int boardNumber = 1;
        foreach (var (whiteIdx, blackIdx) in rawPairs.Where(p => p.black > 0))
        {
            // The numbers are looked up in idMap, which holds only eligible players.
            var w = idMap[whiteIdx];
            var b = idMap[blackIdx];
            // White is whichever of the two BBPP put first; the Pairing
            // model records the BBPP board order verbatim, so this is
            // a faithful representation of the engine's decision.
            paired.Add(new Pairing
            {
                RoundId = roundId,
                BoardNumber = boardNumber++,
                WhitePlayerId = w.Id,
                WhitePlayer = w,
                BlackPlayerId = b.Id,
                BlackPlayer = b,
                Result = GameResult.Ongoing
            });
        }

        // A 0 in the black column is BBPP's "bye" for an unpaired player.
        foreach (var (onlyPlayerIdx, _) in rawPairs.Where(p => p.black == 0))
        {
            // The bye player is stored as white with no black player and the Bye result.
            var byeIdx = onlyPlayerIdx;
            var byePlayer = idMap[byeIdx];
            paired.Add(new Pairing
            {
                RoundId = roundId,
                BoardNumber = boardNumber++,
                WhitePlayerId = byePlayer.Id,
                WhitePlayer = byePlayer,
                BlackPlayerId = null,
                Result = GameResult.Bye
            });
        }
        return paired;
    }

    /// <summary>
    /// The only fallback instance; both fallback paths in GenerateRound use it.
    /// </summary>
    private readonly DutchPairingEngine _fallback = new();
}
