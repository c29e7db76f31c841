/*
 * Pairs one Swiss round by writing the active players and their past results to a TRF
 * pairing-input file, running an external pairing binary on that file, and mapping the numbered
 * pairs it returns back to Pairing records. GenerateRound gives start numbers 1..n to the active
 * players. BuildTrfDocument and BuildRoundResults turn completed rounds into each player's TRF
 * history, and ConvertRawPairs turns the binary's output into boards. If no binary is found or the
 * run throws, the Dutch engine pairs the round instead. The exception is a no-valid-pairing error
 * when rematches are not allowed, which is rethrown. LastEngineUsed and LastError record which
 * path ran, and the temporary files are deleted afterward unless BbpRunner.KeepFiles is set.
 */
using Pribeno.Core.Fide;
using Pribeno.Core.Models;

namespace Pribeno.Core.Engines;

/// <summary>
/// FIDE-B.04 pairing engine that delegates to an external BBP
/// Pairings binary using the TRF input/output format.
/// 
/// When the BBP binary is available (see BbpBinaryLocator), this engine
/// produces certified pairings. The calling code knows whether the certified
/// path was used via LastEngineUsed.
/// 
/// Fallback: if BBP is not available or fails, falls back to DutchPairingEngine
/// which produces valid Swiss pairings without FIDE B.04 guarantees.
/// </summary>
public sealed class BbpPairingEngine
{
    /// <summary>
    /// One Dutch engine per instance, reused by both fallback paths in GenerateRound.
    /// </summary>
    private readonly DutchPairingEngine _fallback = new();

    /// <summary>
    /// Fallback, Certified, or None when a no-valid-pairing error is rethrown; it is not assigned
    /// when fewer than two active players return early.
    /// </summary>
    public PairingEngineKind LastEngineUsed { get; private set; }
    /// <summary>
    /// Cleared at the start of each GenerateRound, then set to the not-found message or to the
    /// caught exception's message.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>True when the compiled BBP binary is present on this system.</summary>
    public static bool IsCertifiedBinaryAvailable()
        => BbpBinaryLocator.Locate() is not null;

    /// <summary>
    /// totalRounds only feeds the TRF header, and allowRematchFallback decides whether a
    /// NoValidPairingException is rethrown or sent to the Dutch fallback.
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
        LastError = null;

        // Try true BBP first
        string? bbpPath = BbpBinaryLocator.Locate();
        if (bbpPath is null)
        {
            LastEngineUsed = PairingEngineKind.Fallback;
            LastError = "BBP binary not found; using Swiss fallback.";
            // The fallback gets the full players list, withdrawn players included; completed
            // rounds, total rounds and system are not passed to it.
            return _fallback.GenerateRound(players, roundId, roundNumber, firstRoundColor);
        }

        // This order fixes the start numbers: highest rating first, a missing rating counted as 0,
        // ties broken by StartingRank. For example, ratings 2100, null and 1800 become numbers 1,
        // 3 and 2.
        var active = players
            .Where(p => !p.IsWithdrawn)
            .OrderByDescending(p => p.RatingAtStart ?? 0)
            .ThenBy(p => p.StartingRank)
            .ToList();

        // With zero or one active player no files are written and an empty list is returned.
        if (active.Count < 2)
            return [];

        // BBP numbers players 1..n in the order they appear in the TRF
        var bbpIndexToPlayer = new Dictionary<int, TournamentPlayer>(); // BBP start number → TournamentPlayer
        var bbpIndex = new Dictionary<int, int>(); // TournamentPlayer.Id → BBP start number
        // The two maps are inverses: for example, active[0] with Id 42 gives bbpIndexToPlayer[1] =
        // that player and bbpIndex[42] = 1.
        for (int i = 0; i < active.Count; i++)
        {
            int bbpNum = i + 1;
            bbpIndexToPlayer[bbpNum] = active[i];
            bbpIndex[active[i].Id] = bbpNum;
        }

        // Build TRF document
        var doc = BuildTrfDocument(active, bbpIndex, roundNumber, totalRounds, firstRoundColor, completedRounds);
        string tempDir = Path.Combine(Path.GetTempPath(), "PribenoBbpPairing");
        // CreateDirectory does nothing if the directory already exists, so every call shares one
        // directory.
        Directory.CreateDirectory(tempDir);
        // Fresh GUIDs in both names keep simultaneous calls from overwriting each other's files.
        string inPath  = Path.Combine(tempDir, $"bbpIn_{Guid.NewGuid():N}.trf");
        string outPath = Path.Combine(tempDir, $"bbpOut_{Guid.NewGuid():N}.txt");

        try
        {
            File.WriteAllBytes(inPath, TrfWriter.WriteBytes(doc, TrfWriteMode.PairingInput));

            // Each returned tuple is a pair of start numbers (white, black); a black of 0 marks a
            // bye, as ConvertRawPairs relies on.
            var rawPairs = BbpRunner.Pair(inPath, outPath, system, bbpPath);

            var result = ConvertRawPairs(rawPairs, bbpIndexToPlayer, roundId);
            LastEngineUsed = PairingEngineKind.Certified;
            return result;
        }
        catch (NoValidPairingException ex) when (!allowRematchFallback)
        {
            // No legal pairing exists — surface it to the caller rather than
            // suggesting a fallback (which would also be illegal).
            LastEngineUsed = PairingEngineKind.None;
            // The filter means this catch runs only when rematches are not allowed; otherwise the
            // same exception reaches the general catch below and the Dutch engine pairs the round.
            LastError = ex.Message;
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure lands here, including errors while writing the file or converting
            // the output.
            LastEngineUsed = PairingEngineKind.Fallback;
            LastError = ex.Message;
            return _fallback.GenerateRound(players, roundId, roundNumber, firstRoundColor);
        }
        finally
        {
            // The finally block runs after either return or the rethrow; deletion errors are
            // swallowed so cleanup never replaces the result or the exception.
            if (!BbpRunner.KeepFiles)
            {
                try { if (File.Exists(inPath))  File.Delete(inPath);  } catch { }
                try { if (File.Exists(outPath)) File.Delete(outPath); } catch { }
            }
        }
    }

    // ── TRF document builder ──────────────────────────────────────────────────

    private static TrfTournament BuildTrfDocument(
        List<TournamentPlayer> active,
        Dictionary<int, int> bbpIndex,
        int roundNumber,
        int totalRounds,
        FirstRoundColorRule firstRoundColor,
        IReadOnlyList<Round>? completedRounds)
    {
        // Pre-build round results per BBP player
        var roundResults = BuildRoundResults(active, bbpIndex, roundNumber, completedRounds);

        // TotalRounds is never smaller than the round being paired, so pairing round 10 with
        // totalRounds 9 writes 10. Only FirstRoundColorRule.Black gives 'b'; every other value
        // gives 'w'.
        var doc = new TrfTournament
        {
            Name = "Pribeno",
            NumberOfPlayers = active.Count,
            TypeDescription = "Swiss-System",
            TotalRounds = Math.Max(totalRounds, roundNumber),
            FirstRoundColorOfRankOne = firstRoundColor == FirstRoundColorRule.Black ? 'b' : 'w',
        };

        foreach (var tp in active)
        {
            int bbpNum = bbpIndex[tp.Id];
            // Rank is set to the start number, so it follows rating order rather than current
            // standings, while Points come from the player's stored total.
            var trfPlayer = new TrfPlayer
            {
                StartNo  = bbpNum,
                Title    = tp.Player.Title ?? "-",
                Name     = $"{tp.Player.LastName}, {tp.Player.FirstName}",
                Rating   = tp.RatingAtStart ?? 0,
                Points   = tp.Points,
                Rank     = bbpNum,
            };

            // BuildRoundResults creates an entry for every active player, so this lookup cannot
            // miss.
            var rounds = roundResults[bbpNum];
            foreach (var (opponent, color, result) in rounds)
                trfPlayer.Rounds.Add(new TrfRound(opponent, color, result));

            doc.Players.Add(trfPlayer);
        }

        return doc;
    }

    /// <summary>
    /// Returns per-BBP-player round history as (opponentNumber, color, resultChar).
    /// opponentNumber = 0, color = '-', result = 'U' for bye rounds.
    /// </summary>
    private static Dictionary<int, List<(int opp, char color, char result)>> BuildRoundResults(
        List<TournamentPlayer> active,
        Dictionary<int, int> bbpIndex,
        int throughRound,
        IReadOnlyList<Round>? completedRounds)
    {
        // Starting every active player with an empty list means players with no completed rounds
        // still appear with empty histories.
        var result = new Dictionary<int, List<(int, char, char)>>();
        foreach (var tp in active)
            result[bbpIndex[tp.Id]] = [];

        // With no completed rounds every history stays empty, which suits a first round.
        if (completedRounds is null) return result;

        // Order by round number and process only rounds < throughRound
        var ordered = completedRounds
            .Where(r => r.RoundNumber < throughRound)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        // Only rounds numbered below the round being paired are used, in ascending order, so TRF
        // columns follow round order even if the input list does not.
        foreach (var round in ordered)
        {
            // Collects everyone who got an entry in this round; every other active player receives
            // a 'Z' below.
            var pendingPlayers = new HashSet<int>(); // TournamentPlayer IDs with regular results

            foreach (var pairing in round.Pairings)
            {
                // Unfinished games add no entry, so both of their players end up marked 'Z' for
                // that round.
                if (pairing.Result == GameResult.Ongoing) continue;

                if (pairing.Result.IsByeResult())
                {
                    // A bye may sit on either side of the pairing. A HalfPointBye becomes 'H' and
                    // every other bye result becomes 'U'; a player missing from bbpIndex, such as
                    // a withdrawn player, is skipped.
                    int? playerTpId = pairing.WhitePlayerId ?? pairing.BlackPlayerId;
                    if (playerTpId is not null && bbpIndex.TryGetValue(playerTpId.Value, out int bbpNum))
                    {
                        char resCode = pairing.Result == GameResult.HalfPointBye ? 'H' : 'U';
                        result[bbpNum].Add((0, '-', resCode));
                        pendingPlayers.Add(playerTpId.Value);
                    }
                    continue;
                }

                // A non-bye pairing with a missing side is ignored.
                if (pairing.WhitePlayerId is null || pairing.BlackPlayerId is null) continue;

                int wId = pairing.WhitePlayerId.Value;
                int bId = pairing.BlackPlayerId.Value;

                // An opponent who is not active is still recorded, but with opponent number 0.
                bool hasW = bbpIndex.TryGetValue(wId, out int wBbp);
                bool hasB = bbpIndex.TryGetValue(bId, out int bBbp);

                // Record for white player
                char wRes = pairing.Result switch
                {
                    GameResult.WhiteWins => '1',
                    GameResult.BlackWins => '0',
                    GameResult.Draw => '=',
                    GameResult.WhiteWinsForfeit => '+',
                    GameResult.BlackWinsForfeit => '-',
                    GameResult.BothLoseForfeit => '-',
                    _ => '=',
                };
                // For example, BlackWinsForfeit gives white '-' and black '+', BothLoseForfeit
                // gives both '-', and any result not listed falls back to '='.
                if (hasW) { result[wBbp].Add((hasB ? bBbp : 0, 'w', wRes)); pendingPlayers.Add(wId); }

                // Record for black player
                char bRes = pairing.Result switch
                {
                    GameResult.BlackWins => '1',
                    GameResult.WhiteWins => '0',
                    GameResult.Draw => '=',
                    GameResult.BlackWinsForfeit => '+',
                    GameResult.WhiteWinsForfeit => '-',
                    GameResult.BothLoseForfeit => '-',
                    _ => '=',
                };
                if (hasB) { result[bBbp].Add((hasW ? wBbp : 0, 'b', bRes)); pendingPlayers.Add(bId); }
            }

            // Players with no pairing this round get absent result
            foreach (var tp in active)
            {
                if (!pendingPlayers.Contains(tp.Id))
                    result[bbpIndex[tp.Id]].Add((0, '-', 'Z'));
            }
        }

        return result;
    }

    // ── Convert raw BBP output to Pairing models ─────────────────────────────

    private static List<Pairing> ConvertRawPairs(
        List<(int white, int black)> rawPairs,
        Dictionary<int, TournamentPlayer> bbpIndexToPlayer,
        int roundId)
    {
        var result = new List<Pairing>();
        // Boards are numbered from 1 in the binary's output order, with all games first and byes
        // on the boards after them.
        int board = 1;

        foreach (var (whiteNum, blackNum) in rawPairs.Where(p => p.black > 0))
        {
            // An unknown start number throws KeyNotFoundException, which GenerateRound catches and
            // answers with the Dutch fallback.
            var white = bbpIndexToPlayer[whiteNum];
            var black = bbpIndexToPlayer[blackNum];
            result.Add(new Pairing
            {
                RoundId       = roundId,
                BoardNumber   = board++,
                WhitePlayerId = white.Id,
                BlackPlayerId = black.Id,
                WhitePlayer   = white,
                BlackPlayer   = black,
                Result        = GameResult.Ongoing
            });
        }

        // Bye rows are stored as full byes with the player on the white side and no black player.
        foreach (var (playerNum, _) in rawPairs.Where(p => p.black == 0))
        {
            var player = bbpIndexToPlayer[playerNum];
            result.Add(new Pairing
            {
                RoundId       = roundId,
                BoardNumber   = board++,
                WhitePlayerId = player.Id,
                WhitePlayer   = player,
                BlackPlayerId = null,
                Result        = GameResult.Bye
            });
        }

        return result;
    }
}
