/*
 * Builds the pairings for team tournaments and scores the results. GenerateRound checks the
 * licence and sends knockout tournaments to GenerateKOPairs. Otherwise it gets home/away team-id
 * pairs from either the circle-method round robin or the BBP Dutch engine, and wraps each pair in
 * an unfinished TeamMatchRecord whose boards come from BuildBoardResults, stored as JSON. Once
 * results are entered, FinalizeMatch reads that JSON back and sets board, Berliner and match
 * points, and RecalcTeamStandings sums them into each Team; those MatchPoints feed the next Swiss
 * round. In knockout, FinalizeKOMatch decides who advances and marks losers eliminated, which
 * GenerateKORound then relies on, and CreateTieBreakMatch adds playoff records.
 */
using System.Text.Json;
using Pribeno.Core.Fide;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;

namespace Pribeno.Core.Engines;

/// <summary>
/// Pairing-Engine für Mannschaftsturniere.
///
/// • Round-Robin: Circle-Method (ohne Swiss-Constraints).
///   Bietet fairen Spielplan: jede Mannschaft spielt jede andere genau einmal.
///
/// • Swiss / Dutch: Mannschaften werden als Einzelteilnehmer an die BBP-Engine
///   (FIDE Dutch) übergeben; Punkte = Mannschaftspunkte / 2.
///
/// • KO: Setzliste mit Freilosen, Folgerunden nach Bracket-Position,
///   optional Spiel um Platz 3 und Stichkämpfe.
/// </summary>
public class TeamPairingEngine
{
    // ── Öffentliche API ───────────────────────────────────────────────────────

    /// <summary>Generiert die nächste Runde (Round-Robin oder Schweizer System).</summary>
    public List<TeamMatchRecord> GenerateRound(
        List<Team>             teams,
        Tournament             tournament,
        List<TeamMatchRecord>? previousMatches = null,
        bool                   allowRematch = false)
    {
        // The licence check comes before every path, the knockout one included, so an unlicensed
        // call throws before any record is built or any tournament field is changed.
        if (!LicenseService.Instance.IsFeatureEnabled(Feature.TeamTournament))
            throw new LicenseViolationException(Feature.TeamTournament, LicenseViolationReason.NotLicensed);

        // KO-Turniere: eigene Paarungslogik
        if (tournament.IsTeamTournament && tournament.Mode == TournamentMode.Knockout)
            return GenerateKOPairs(teams, tournament);

        // Records are stamped with tournament.CurrentRound, so that field must already hold the
        // number of the round being generated. The round robin also uses it to pick the rotation.
        int roundNumber = tournament.CurrentRound;
        // A board count of zero or less falls back to four boards per match.
        int boardCount  = tournament.TeamBoardCount > 0 ? tournament.TeamBoardCount : 4;

        // Rundenzahl bei jeder Paarung aktualisieren: RR-Rundenzahl wächst mit der Teamzahl.
        if (tournament.TeamIsRoundRobin)
        {
            // TotalRounds is rewritten on every call because teams may be added between rounds.
            // For example, 5 teams give 5 rounds, or 10 in a double round robin.
            int needed = RequiredRoundRobinRounds(teams.Count, tournament.IsDoubleRoundRobin);
            if (tournament.TotalRounds != needed)
                tournament.TotalRounds = needed;
        }

        // Zwei Paarungsstrategien:
        //   RoundRobin       → Circle-Method: alle Teams spielen alle
        //   Swiss (Dutch/BBP)→ eigentliches Schweizer System via FIDE-BBP
        List<(int WhiteTeamId, int BlackTeamId)> pairs;
        // Only the Swiss path uses previousMatches and allowRematch. A null history becomes an
        // empty list, which the BBP engine receives as no completed rounds.
        if (!tournament.TeamIsRoundRobin)
            pairs = GenerateSwissPairs(teams, tournament, previousMatches ?? new(), allowRematch);
        else
            pairs = GenerateRoundRobinPairs(teams, roundNumber, tournament.IsDoubleRoundRobin);

        // Brettergebnisse zuweisen (deterministisch: Rang der Mitglieder)
        var records = new List<TeamMatchRecord>();
        // Match numbers restart at 1 on each call and follow the order of the pair list.
        int matchNumber = 1;

        // In each tuple the first id is the team given the white slot, and it becomes the home
        // team of the record.
        foreach (var (us, them) in pairs)
        {
            // First throws if an id is not in teams. Both generators only return ids taken from
            // that same list.
            var ht = teams.First(t => t.Id == us);
            var at = teams.First(t => t.Id == them);

            // The colours on each board follow from the colour scheme and the round number, so a
            // rebuilt round gets the same colours.
            var boardResults = BuildBoardResults(ht, at, roundNumber, boardCount, tournament.TeamColorScheme);
            records.Add(new TeamMatchRecord
            {
                TournamentId = tournament.Id,
                RoundNumber  = roundNumber,
                MatchNumber  = matchNumber++,
                HomeTeamId   = ht.Id,
                AwayTeamId   = at.Id,
                BoardResultsJson = JsonSerializer.Serialize(boardResults),
                IsComplete   = false
            });
        }

        // Every record leaves here with IsComplete false and no points set. Scoring happens later
        // through FinalizeMatch.
        return records;
    }

    /// <summary>
    /// Berechnet Mannschaftspunkte (Mannschaftspunkte, Brettpunkte, Berliner Wertung)
    /// aus den Brettergebnissen und aktualisiert den Record.
    /// </summary>
    public static void FinalizeMatch(TeamMatchRecord record)
    {
        // A JSON literal null gives an empty board list. Such a list is scored as described below.
        var boards = JsonSerializer.Deserialize<List<BoardResultEntry>>(record.BoardResultsJson)
                     ?? new List<BoardResultEntry>();

        // A match counts as complete only when no board is Ongoing. An empty board list counts
        // as complete and is scored as a 1:1 draw.
        bool allDone = boards.All(b => b.Result != (int)GameResult.Ongoing);

        // Both sides are totalled over the same boards, so the home and away sums cover identical
        // board sets.
        double homeBoardPts = 0, awayBoardPts = 0;
        double homeBerliner = 0, awayBerliner = 0;

        int totalBoards = boards.Count;
        // Sorting by board number keeps the Berliner weights tied to the real board order even
        // when the JSON is stored out of order.
        var sorted = boards.OrderBy(b => b.Board).ToList();

        for (int i = 0; i < sorted.Count; i++)
        {
            var b = sorted[i];
            var gr = (GameResult)b.Result;

            // The per-colour scores come from GameResult extension methods. Forfeit and draw
            // results therefore count through the same path as played games.
            double whiteScore = gr.WhiteScore();
            double blackScore = gr.BlackScore();

            // Packe je nach Brett-Farbenschema um, wer für Heim antritt
            double homeScore = b.HomeIsWhite ? whiteScore : blackScore;
            // HomeIsWhite was fixed when the boards were built, so the scores are mapped back to
            // home and away board by board, not once per match.
            double awayScore = b.HomeIsWhite ? blackScore : whiteScore;

            homeBoardPts += homeScore;
            awayBoardPts += awayScore;

            // Berliner Wertung: Brett 1 (erster in sortierter Liste) zählt Spieleranzahl-fach, etc.
            int weight = totalBoards - i;
            // The weight falls from the board count down to 1. With 4 boards, board 1 counts four
            // times and board 4 once, so a win on board 1 outweighs a win on board 4 in the
            // Berliner sums.
            homeBerliner += homeScore * weight;
            awayBerliner += awayScore * weight;
        }

        // Board and Berliner totals are written even while games are still Ongoing, so partial
        // scores show during the round.
        record.HomeBoardPoints   = homeBoardPts;
        record.AwayBoardPoints   = awayBoardPts;
        record.HomeBerlinerPoints = homeBerliner;
        record.AwayBerlinerPoints = awayBerliner;
        record.IsComplete         = allDone;

        // Match points are only assigned once every board is decided. Until then they keep
        // whatever values the record already holds.
        if (!allDone) return;

        // Board points decide 2:0, 0:2 or 1:1. For example, a 2.5:1.5 match gives 2:0 and a 2:2
        // match gives 1:1.
        if (homeBoardPts > awayBoardPts) { record.HomeMatchPoints = 2; record.AwayMatchPoints = 0; }
        else if (awayBoardPts > homeBoardPts) { record.HomeMatchPoints = 0; record.AwayMatchPoints = 2; }
        else { record.HomeMatchPoints = 1; record.AwayMatchPoints = 1; }
    }

    /// <summary>Berechnet Kumulations-Felder (MatchPoints etc.) für eine Team-Tabelle neu.</summary>
    public static void RecalcTeamStandings(List<Team> teams, List<TeamMatchRecord> completedMatches)
    {
        // All three totals are zeroed first, so calling this again with the same match list gives
        // the same result. The list must therefore hold every finished match of the tournament,
        // not only new ones.
        foreach (var t in teams)
        {
            t.MatchPoints   = 0;
            t.BoardPoints   = 0;
            t.BerlinerPoints = 0;
        }

        // Unfinished records are skipped even though FinalizeMatch may already have given them
        // partial board points.
        foreach (var m in completedMatches.Where(m => m.IsComplete))
        {
            // A team id not found in the list is skipped silently. For a knockout bye record the
            // home and away ids are equal, so the same team receives both sides' shares.
            var ht = teams.FirstOrDefault(t => t.Id == m.HomeTeamId);
            var at = teams.FirstOrDefault(t => t.Id == m.AwayTeamId);
            if (ht != null) { ht.MatchPoints += m.HomeMatchPoints; ht.BoardPoints += m.HomeBoardPoints; ht.BerlinerPoints += m.HomeBerlinerPoints; }
            if (at != null) { at.MatchPoints += m.AwayMatchPoints; at.BoardPoints += m.AwayBoardPoints; at.BerlinerPoints += m.AwayBerlinerPoints; }
        }
    }

    // ── Swiss / Dutch ─────────────────────────────────────────────────────────

    private readonly BbpPairingEngine _bbpEngine = new();
    /// <summary>
    /// Only the random knockout draw uses this generator. It is created without a seed, so random
    /// draws differ between runs.
    /// </summary>
    private readonly Random _rng = new();

    /// <summary>
    /// Treats each team as one player for the BBP Dutch engine. Match records are turned into
    /// Round/Pairing history, and the team-id pairs the engine returns are handed back.
    /// </summary>
    private List<(int WhiteTeamId, int BlackTeamId)> GenerateSwissPairs(
        List<Team> teams, Tournament tournament,
        List<TeamMatchRecord> previousMatches, bool allowRematch = false)
    {
        // This value is passed to the BBP engine both as the round number and as the second round
        // argument.
        int roundNumber = tournament.CurrentRound;

        // Nur Teams mit Mitgliedern werden gepaart
        var activeTeams = teams.Where(t => t.Members.Count > 0).ToList();

        // With fewer than two teams that have members, no pairs are made, so GenerateRound returns
        // an empty list.
        if (activeTeams.Count < 2)
            return new List<(int, int)>();

        // Bisherige Runden aus den Team-Match-Records berechnen (ohne Freilose und Stichkämpfe)
        var prevRounds = previousMatches
            .Where(m => m.IsComplete && m.HomeTeamId != m.AwayTeamId && m.MatchType == (int)TeamMatchType.Normal)
            .GroupBy(m => m.RoundNumber)
            .OrderBy(g => g.Key)
            .Select(g => new Round
            {
                RoundNumber = g.Key,
                Pairings = g.Select((m, pos) =>
                {
                    // Farbe des Heimteams gemäß Farbenschema
                    bool homeWhite = tournament.TeamColorScheme switch
                    {
                        TeamColorScheme.AlternatePerRound => m.RoundNumber % 2 == 1,
                        TeamColorScheme.AwayWhiteOnBoard1 => false,
                        _                                 => true
                    };
                    // The result is rebuilt from match points and the colour scheme, not from the
                    // stored boards. For example, a home 2:0 with homeWhite false becomes
                    // BlackWins for the away id on white.
                    return new Pairing
                    {
                        BoardNumber = pos + 1,
                        WhitePlayerId = homeWhite ? m.HomeTeamId : m.AwayTeamId,
                        BlackPlayerId = homeWhite ? m.AwayTeamId : m.HomeTeamId,
                        Result = m.HomeMatchPoints == m.AwayMatchPoints
                            ? GameResult.Draw
                            : ((m.HomeMatchPoints > m.AwayMatchPoints) == homeWhite ? GameResult.WhiteWins : GameResult.BlackWins)
                    };
                }).ToList()
            }).ToList();

        // A Swiss bye leaves no record, so an active team missing from a played round had the
        // bye there; it goes in as a bye, so that neither engine gives the team a second one.
        foreach (var r in prevRounds)
            r.Pairings.AddRange(activeTeams
                .Where(t => !r.Pairings.Any(p => p.WhitePlayerId == t.Id || p.BlackPlayerId == t.Id))
                .Select(t => new Pairing { WhitePlayerId = t.Id, Result = GameResult.Bye }));

        // Teams als TournamentPlayer-Liste für BBP:
        // Id = team.Id (one-to-one), Points = Mannschaftspunkte / 2, Rating = Durchschnitt der Mitglieder
        var tournamentPlayers = activeTeams.Select(t => new TournamentPlayer
        {
            Id = t.Id,
            StartingRank = t.StartingRank,
            Points = t.MatchPoints / 2.0,
            RatingAtStart = t.Members.Count > 0 ? (int?)Math.Round(t.Members.Average(m => m.TournamentPlayer?.RatingAtStart ?? 0)) : null,
            Player = new Player { Id = t.Id, LastName = t.Name },
            ReceivedBye = prevRounds.Any(r => r.Pairings.Any(p => p.IsBye && p.WhitePlayerId == t.Id)),
            IsAbsent = false,
            IsWithdrawn = false
        }).ToList();

        // The team count is passed as the round number twice. totalRounds is never smaller
        // than the current round, even when TotalRounds lags behind.
        var bbpPairings = _bbpEngine.GenerateRound(
            tournamentPlayers, roundNumber, roundNumber,
            FirstRoundColorRule.White,
            totalRounds: Math.Max(tournament.TotalRounds, roundNumber),
            completedRounds: prevRounds,
            system: BbpSystem.Dutch,
            allowRematchFallback: allowRematch);

        // Byes chosen by the BBP engine are dropped, so the bye team gets no record this round.
        // The missing-team check above later rebuilds that bye from the history.
        return bbpPairings
            .Where(p => !p.IsBye)
            .Select(p => (p.WhitePlayerId!.Value, p.BlackPlayerId!.Value))
            .ToList();
    }

    // ── Round Robin ───────────────────────────────────────────────────────────

    private static List<(int WhiteTeamId, int BlackTeamId)> GenerateRoundRobinPairs(
        List<Team> teams, int roundNumber, bool isDouble)
    {
        // Starting rank fixes each team's index, and the whole schedule is derived from these
        // index positions.
        var sorted = teams.OrderBy(t => t.StartingRank).ToList();
        int n      = sorted.Count;

        // Bye-Team falls ungerade Anzahl Teams
        if (n % 2 == 1)
        {
            // For example, 5 teams give n = 6. Index 5 has no team, and whoever is paired with it
            // sits out that round.
            n = n + 1; // Dummy-Slot für Bye
        }

        // The number of rounds in one full cycle, for example 5 when n = 6.
        int totalSlots = n - 1; // Anzahl Runden in einer Rotation
        // In a double round robin, rounds after the first cycle repeat it. For example, with n =
        // 6, round 7 gives rotIdx 2 with colours reversed.
        bool isSecond  = isDouble && roundNumber > totalSlots;
        int rotIdx     = isSecond ? roundNumber - totalSlots : roundNumber;

        // The list holds the rotating indices 0..n-2. Index n-1 never moves and is handled
        // separately below.
        var idx = Enumerable.Range(0, n - 1).ToList(); // Indizes 0..n-2, n-1 = fester Slot

        // Rotation
        for (int i = 1; i < rotIdx; i++)
        {
            // Each step moves the front index to the back, rotIdx-1 times. Round 1 stays
            // [0,1,2,3,4] and round 3 with n = 6 becomes [2,3,4,0,1].
            int last = idx[0];
            idx.RemoveAt(0);
            idx.Add(last);
        }

        var pairs = new List<(int, int)>();

        // Paarung 1: fester Slot vs erstes Element
        {
            // With an odd team count, the fixed slot equals sorted.Count, so this block adds
            // nothing and the team at idx[0] sits out that round.
            int byeIdx = n - 1; // letzter Index ist der feste Slot (bei ungerader Anzahl der Bye-Slot)

            if (byeIdx < sorted.Count)
            {
                var teamA = sorted[byeIdx];
                bool byeIsNull = idx[0] >= sorted.Count;
                if (!byeIdx.Equals(sorted.Count) && !byeIsNull)
                {
                    var teamB = sorted[idx[0]];
                    // The fixed-slot team gets white in odd first-cycle rotations and black in
                    // even ones, and the second cycle flips this. Round 1 therefore pairs the
                    // last-ranked team on white against rank 1.
                    bool swap = (rotIdx % 2 == 1) ^ isSecond;
                    pairs.Add(swap ? (teamA.Id, teamB.Id) : (teamB.Id, teamA.Id));
                }
            }
        }

        // Restliche Paarungen
        for (int i = 1; i <= n / 2 - 1; i++)
        {
            // Position i in the rotated list plays position n-1-i. For n = 6 that means positions
            // 1 against 4 and 2 against 3, next to the fixed-slot game.
            int teamIdxA = i;
            int teamIdxB = n - 1 - i;
            if (teamIdxA >= idx.Count || teamIdxB >= idx.Count) continue;

            int idxA = idx[teamIdxA];
            int idxB = idx[teamIdxB];

            // Skip wenn einer der Bye-Slots (>= sorted.Count)
            if (idxA == idxB) continue;
            // An index at or past sorted.Count stands for the phantom slot, so that pairing is
            // dropped as the bye.
            if (idxA >= sorted.Count || idxB >= sorted.Count) continue;

            var ta = sorted[idxA];
            var tb = sorted[idxB];

            // Colours alternate both across boards and across rounds. In round 1 with n = 6,
            // position 1 gets white (1+1 is even) and position 3 gets white against position 2.
            bool swap = ((rotIdx + i) % 2 == 0) ^ isSecond;
            pairs.Add(swap ? (ta.Id, tb.Id) : (tb.Id, ta.Id));
        }

        return pairs;
    }

    // ── Board-Ergebnisse aufbauen ─────────────────────────────────────────────

    private static List<BoardResultEntry> BuildBoardResults(
        Team home, Team away, int roundNumber, int boardCount,
        TeamColorScheme colorScheme)
    {
        // Builds one entry per board. Boards where one or both players are missing are decided at
        // once, and the others stay Ongoing.
        var results = new List<BoardResultEntry>();

        // Heimteam spielt bei diesem Wettkampf auf Weiß?
        bool homeWhite;
        // This sets only home's colour on board 1. The other boards alternate from it further
        // down.
        switch (colorScheme)
        {
            case TeamColorScheme.AlternatePerRound:
                // For example, round 3 gives home white on board 1 and round 4 gives away white.
                homeWhite = roundNumber % 2 == 1;
                break;
            case TeamColorScheme.AwayWhiteOnBoard1:
                homeWhite = false;
                break;
            default: // HomeWhiteOnBoard1
                homeWhite = true;
                break;
        }

        // The list position after sorting by BoardOrder, not the BoardOrder value itself, decides
        // the board. Members past the board count are not used.
        var homeMembers = home.Members.OrderBy(m => m.BoardOrder).ToList();
        var awayMembers = away.Members.OrderBy(m => m.BoardOrder).ToList();

        for (int b = 0; b < boardCount; b++)
        {
            // ElementAtOrDefault returns null past the end of the lineup, so a short lineup leads
            // to forfeited boards instead of an exception.
            var hm = homeMembers.ElementAtOrDefault(b);
            var am = awayMembers.ElementAtOrDefault(b);

            // Farbe auf diesem Brett
            bool homeIsWhiteOnBoard = b % 2 == 0 ? homeWhite : !homeWhite;

            // Wenn beide leer: Platzhalter-Eintrag als Remis
            var hp = hm?.TournamentPlayer;
            // A member without a TournamentPlayer counts as absent in the same way as a missing
            // member.
            var ap = am?.TournamentPlayer;

            if (hp == null && ap == null)
            {
                // A board with nobody on either side is set to Draw, not Ongoing, so it does not
                // keep FinalizeMatch from marking the match complete.
                results.Add(new BoardResultEntry
                {
                    Board = b + 1,
                    WhiteTpId = null, BlackTpId = null,
                    HomeIsWhite = homeIsWhiteOnBoard,
                    Result = (int)GameResult.Draw,
                    WhiteName = "—", BlackName = "—"
                });
            }
            else if (hp == null)
            {
                // Heim fehlt → Brett kampflos für Auswärts
                var homeWonEntry = homeIsWhiteOnBoard; // home = white → black wins → away gets 1
                // When home would have had white, the away player is placed on black and the board
                // is scored as a black forfeit win. Otherwise the away player takes white with a
                // white forfeit win.
                results.Add(new BoardResultEntry
                {
                    Board = b + 1,
                    WhiteTpId   = homeWonEntry ? (int?)null   : ap!.Id,
                    BlackTpId   = homeWonEntry ? ap!.Id       : (int?)null,
                    HomeIsWhite = homeIsWhiteOnBoard,
                    Result      = homeWonEntry ? (int)GameResult.BlackWinsForfeit : (int)GameResult.WhiteWinsForfeit,
                    WhiteName   = homeWonEntry ? "—" : ap!.Player?.FullName ?? "—",
                    BlackName   = homeWonEntry ? ap!.Player?.FullName ?? "—" : "—"
                });
            }
            else if (ap == null)
            {
                // Auswärts fehlt → Brett kampflos für Heim
                var homeWins = homeIsWhiteOnBoard;
                // This mirrors the case above. The home player keeps home's colour on this board
                // and is credited with the forfeit win of that colour.
                results.Add(new BoardResultEntry
                {
                    Board = b + 1,
                    WhiteTpId   = homeWins ? hp.Id     : (int?)null,
                    BlackTpId   = homeWins ? (int?)null : hp.Id,
                    HomeIsWhite = homeIsWhiteOnBoard,
                    Result      = homeWins ? (int)GameResult.WhiteWinsForfeit : (int)GameResult.BlackWinsForfeit,
                    WhiteName   = homeWins ? hp.Player?.FullName ?? "—" : "—",
                    BlackName   = homeWins ? "—" : hp.Player?.FullName ?? "—"
                });
            }
            else
            {
                // Only here are both players seated and the result left Ongoing, so these boards
                // keep the match open until results are entered.
                var white = homeIsWhiteOnBoard ? hp : ap;
                var black = homeIsWhiteOnBoard ? ap : hp;
                results.Add(new BoardResultEntry
                {
                    Board       = b + 1,
                    WhiteTpId   = white.Id,
                    BlackTpId   = black.Id,
                    HomeIsWhite = homeIsWhiteOnBoard,
                    Result      = (int)GameResult.Ongoing,
                    WhiteName   = white.Player?.FullName ?? "—",
                    BlackName   = black.Player?.FullName ?? "—"
                });
            }
        }

        // Boards are numbered 1..boardCount without gaps, which the Berliner weighting in
        // FinalizeMatch depends on.
        return results;
    }

    // ── Berechnung erforderliche RR-Runden ─────────────────────────────────────

    /// <summary>Berechnet die Anzahl der für ein RR-Turnier erforderlichen Runden
    /// basierend auf Teamzahl und ob Doppel-RR aktiv ist.</summary>
    public static int RequiredRoundRobinRounds(int teamCount, bool isDouble)
    {
        // An odd count is rounded up for the bye slot. For example, 7 teams give 7 rounds, or 14
        // in a double round robin.
        int n = teamCount % 2 == 1 ? teamCount + 1 : teamCount;
        return isDouble ? 2 * (n - 1) : (n - 1);
    }

    // ── KO-Vorbereitung Paarungen ───────────────────────────────────────────────

    public List<TeamMatchRecord> GenerateKOPairs(
        List<Team> teams,
        Tournament tournament)
    {
        // As in GenerateRound, the round number comes from CurrentRound, and a board count of zero
        // or less falls back to 4.
        int roundNumber  = tournament.CurrentRound;
        int boardCount   = tournament.TeamBoardCount > 0 ? tournament.TeamBoardCount : 4;

        // Bracket-Größe aus Turnier oder automatisch berechnen
        int bracketSize  = tournament.BracketSize > 0
            ? tournament.BracketSize
            : NextPowerOfTwo(teams.Count);

        // Runden dynamisch setzen (log₂ des Brackets) — auch in Runde 2+ aktualisieren
        int newTotalRounds = (int)Math.Log2(Math.Max(bracketSize, 2));
        // For example, 6 teams with no configured size give an 8-slot bracket and 3 rounds. A
        // configured 12 truncates to 3, since log2 of 12 is about 3.58.
        if (tournament.TotalRounds != newTotalRounds)
            tournament.TotalRounds = newTotalRounds;

        // Later rounds depend on the BracketPosition set here and on the IsEliminated flags that
        // FinalizeKOMatch sets after each round.
        if (roundNumber == 1)
            return GenerateFirstRoundKO(teams, tournament, boardCount, bracketSize);

        // Runde 2+: nur aktive (nicht ausgeschiedene) Teams paaren
        return GenerateKORound(teams, tournament, boardCount, bracketSize);
    }

    /// <summary>Erste KO-Runde: Freilose (BYE) + echte Spiele bis bracketSize erreicht.</summary>
    private List<TeamMatchRecord> GenerateFirstRoundKO(
        List<Team> teams, Tournament tournament, int boardCount, int bracketSize)
    {
        List<Team> sorted;
        switch (tournament.PairingMethod)
        {
            // A Fisher–Yates shuffle on a copy of the list, so the caller's list order stays as it
            // was.
            case PairingMethod.Random:
                sorted = teams.ToList();
                for (int i = sorted.Count - 1; i > 0; i--)
                {
                    int j = _rng.Next(i + 1);
                    (sorted[i], sorted[j]) = (sorted[j], sorted[i]);
                }
                break;
            // Every other method, Dutch included, seeds by ascending StartingRank.
            default:
                sorted = teams
                    .OrderBy(t => t.StartingRank)
                    .ToList();
                break;
        }

        // Bracket positions start from the draw order and are then set to the first-round match
        // slot. Later rounds pair active teams by ascending BracketPosition.
        for (int i = 0; i < sorted.Count; i++)
            sorted[i].BracketPosition = i + 1;
        var result = new List<TeamMatchRecord>();
        int matchNo       = 1;

        // Dutch splits the draw into halves. With 8 slots, seed 1 meets seed 5, seed 2 meets seed
        // 6, and so on.
        bool isDutch = tournament.PairingMethod == PairingMethod.Dutch;
        int half = bracketSize / 2;
        var slotOrder = KnockoutEngine.BracketOrder(bracketSize);

        for (int i = 0; i < bracketSize / 2; i++)
        {
            Team? home;
            Team? away;

            if (isDutch)
            {
                int idxHome = i;
                int idxAway = half + i;

                // Seats past the number of teams are null, which turns the match into a bye. For
                // example, with 5 teams in an 8-slot bracket only the first slot has a real match.
                home = idxHome < sorted.Count ? sorted[idxHome] : null;
                away = idxAway < sorted.Count ? sorted[idxAway] : null;
            }
            else
            {
                // Standard Bracket Seeding, matches in bracket order (1v8, 4v5, 2v7, 3v6), so
                // seeds 1 and 2 can meet only in the final
                int idxHome = slotOrder[2 * i];
                // The opponent is the mirrored seat. In an 8-slot bracket, index 3 meets index 4
                // and index 0 meets index 7.
                int idxAway = bracketSize - 1 - idxHome;

                home = idxHome < sorted.Count ? sorted[idxHome] : null;
                away = idxAway < sorted.Count ? sorted[idxAway] : null;
            }
            // When the home seat is empty, the slot produces no record.
            if (home == null) continue;
            // Both opponents get the match slot number, and the winner keeps it. GenerateKORound
            // then pairs slot 1 with slot 2, slot 3 with slot 4, and so on.
            home.BracketPosition = i + 1;
            if (away != null) away.BracketPosition = i + 1;

            if (away == null)
            {
                // BYE — Heimteam gewinnt automatisch (n:0-Freilos)
                var byeBoards = BuildBoardResults(home, home, tournament.CurrentRound, boardCount, tournament.TeamColorScheme);
                foreach (var bb in byeBoards)
                    bb.Result = bb.HomeIsWhite ? (int)GameResult.WhiteWinsForfeit : (int)GameResult.BlackWinsForfeit;
                // Equal home and away ids mark the record as a bye. The Swiss history and
                // standings code both look for that.
                var byeRecord = new TeamMatchRecord
                {
                    TournamentId     = tournament.Id,
                    RoundNumber      = tournament.CurrentRound,
                    MatchNumber      = matchNo++,
                    HomeTeamId       = home.Id,
                    AwayTeamId       = home.Id,
                    BoardResultsJson = JsonSerializer.Serialize(byeBoards),
                    IsComplete       = true,
                    HomeTeamAdvanced = true,
                    MatchType        = (int)TeamMatchType.Normal
                };
                // FinalizeMatch fills in the points and sets IsComplete from the all-forfeit
                // boards.
                FinalizeMatch(byeRecord);
                result.Add(byeRecord);
            }
            else
            {
                var boards = BuildBoardResults(home, away, tournament.CurrentRound, boardCount, tournament.TeamColorScheme);
                result.Add(new TeamMatchRecord
                {
                    TournamentId     = tournament.Id,
                    RoundNumber      = tournament.CurrentRound,
                    MatchNumber      = matchNo++,
                    HomeTeamId       = home.Id,
                    AwayTeamId       = away.Id,
                    BoardResultsJson = JsonSerializer.Serialize(boards),
                    IsComplete       = false,
                    MatchType        = (int)TeamMatchType.Normal
                });
            }
        }

        return result;
    }

    /// <summary>Folgerunden: nur aktive Teams paaren (Winner Bracket + ggf. Spiel um Platz 3).</summary>
    private List<TeamMatchRecord> GenerateKORound(
        List<Team> teams, Tournament tournament, int boardCount, int bracketSize)
    {
        // Teams without a bracket position sort last. With an odd number of active teams, the last
        // one gets no record this round.
        var active = teams
            .Where(t => !t.IsEliminated)
            .OrderBy(t => t.BracketPosition ?? int.MaxValue)
            .ToList();

        var result = new List<TeamMatchRecord>();
        int matchNo = 1;

        // Winner Bracket: alle aktiven Teams paaren
        for (int i = 0; i + 1 < active.Count; i += 2)
        {
            var home = active[i];
            var away = active[i + 1];
            var boards = BuildBoardResults(home, away, tournament.CurrentRound, boardCount, tournament.TeamColorScheme);
            result.Add(new TeamMatchRecord
            {
                TournamentId     = tournament.Id,
                RoundNumber      = tournament.CurrentRound,
                MatchNumber      = matchNo++,
                HomeTeamId       = home.Id,
                AwayTeamId       = away.Id,
                BoardResultsJson = JsonSerializer.Serialize(boards),
                IsComplete       = false,
                MatchType        = (int)TeamMatchType.Normal
            });
        }

        // Spiel um Platz 3: wenn 2 Teams in der vorherigen Runde ausgeschieden sind
        if (tournament.ThirdPlaceMatch && active.Count == 2)
        {
            // Two active teams means this is the final. The two teams eliminated in the round
            // before are the semi-final losers.
            var losers = teams
                .Where(t => t.IsEliminated && t.EliminatedInRound == tournament.CurrentRound - 1)
                .OrderBy(t => t.BracketPosition ?? int.MaxValue)
                .ToList();

            // The match for third place is only created when exactly two such losers are found.
            if (losers.Count == 2)
            {
                var boards = BuildBoardResults(losers[0], losers[1], tournament.CurrentRound, boardCount, tournament.TeamColorScheme);
                result.Add(new TeamMatchRecord
                {
                    TournamentId     = tournament.Id,
                    RoundNumber      = tournament.CurrentRound,
                    MatchNumber      = matchNo++,
                    HomeTeamId       = losers[0].Id,
                    AwayTeamId       = losers[1].Id,
                    BoardResultsJson = JsonSerializer.Serialize(boards),
                    IsComplete       = false,
                    MatchType        = (int)TeamMatchType.LosersFinal
                });
            }
        }

        return result;
    }

    // ── Ergebnis-Auswertung ────────────────────────────────────────────────────

    /// <summary>
    /// Schließt ein KO-Match ab und setzt HomeTeamAdvanced.
    /// Bei Brett-Gleichstand entscheidet die konfigurierte Tie-Break-Strategie.
    /// Heim gewinnt auch bei völliger Gleichheit (höher gesetztes Team).
    /// </summary>
    public static (bool Done, bool IsTie) FinalizeKOMatch(
        TeamMatchRecord record,
        Tournament      tournament,
        Team?           homeTeam = null,
        Team?           awayTeam = null)
    {
        // An unfinished match returns (false, false) and eliminates nobody.
        FinalizeMatch(record);
        if (!record.IsComplete) return (false, false);

        // Null teams are ignored, and a team already eliminated keeps its earlier
        // EliminatedInRound.
        void SetEliminated(Team? team, int roundNumber)
        {
            if (team == null || team.IsEliminated) return;
            team.IsEliminated      = true;
            team.EliminatedInRound = roundNumber;
        }

        // Board points decide first. The tie-break modes only matter when board points are level.
        if (record.HomeBoardPoints > record.AwayBoardPoints)
        {
            record.HomeTeamAdvanced = true;
            SetEliminated(awayTeam, record.RoundNumber);
            return (true, false);
        }

        if (record.AwayBoardPoints > record.HomeBoardPoints)
        {
            record.HomeTeamAdvanced = false;
            SetEliminated(homeTeam, record.RoundNumber);
            return (true, false);
        }

        // Brettpunkte gleich → Tie-Break nach konfigurierter Strategie
        switch (tournament.TeamKoTieBreakMode)
        {
            // For example, with 4 boards and level board points, home winning board 1 (weight 4)
            // while losing board 2 (weight 3) puts home ahead on Berliner points.
            case TeamKoTieBreakMode.BerlinerWertung:
                if (record.HomeBerlinerPoints > record.AwayBerlinerPoints)
                {
                    record.HomeTeamAdvanced = true;
                    SetEliminated(awayTeam, record.RoundNumber);
                    return (true, false);
                }
                if (record.AwayBerlinerPoints > record.HomeBerlinerPoints)
                {
                    record.HomeTeamAdvanced = false;
                    SetEliminated(homeTeam, record.RoundNumber);
                    return (true, false);
                }
                // When Berliner points are also level, a decisive result on the lowest-numbered
                // board settles it. A draw there drops to the fallback.
                var topBoard = (JsonSerializer.Deserialize<List<BoardResultEntry>>(record.BoardResultsJson)
                                ?? [])
                               .OrderBy(b => b.Board)
                               .FirstOrDefault();
                if (topBoard != null)
                {
                    bool hw = topBoard.HomeIsWhite
                        ? topBoard.Result == (int)GameResult.WhiteWins || topBoard.Result == (int)GameResult.WhiteWinsForfeit
                        : topBoard.Result == (int)GameResult.BlackWins || topBoard.Result == (int)GameResult.BlackWinsForfeit;
                    bool aw = topBoard.HomeIsWhite
                        ? topBoard.Result == (int)GameResult.BlackWins || topBoard.Result == (int)GameResult.BlackWinsForfeit
                        : topBoard.Result == (int)GameResult.WhiteWins || topBoard.Result == (int)GameResult.WhiteWinsForfeit;
                    if (hw) { record.HomeTeamAdvanced = true;  SetEliminated(awayTeam, record.RoundNumber); return (true, false); }
                    if (aw) { record.HomeTeamAdvanced = false; SetEliminated(homeTeam, record.RoundNumber); return (true, false); }
                }
                break;

            // No one is marked eliminated and HomeTeamAdvanced is left as it was. A playoff record
            // from CreateTieBreakMatch is expected before this tie is settled.
            case TeamKoTieBreakMode.TopBoardStichkampf:
            case TeamKoTieBreakMode.FullMatchStichkampf:
                return (false, true); // → Tie-Break-Stichkampf erforderlich

            // By default home advances and the away team is marked eliminated.
            default:
                // Heimvorteil: Heim kommt weiter
                record.HomeTeamAdvanced = true;
                SetEliminated(awayTeam, record.RoundNumber);
                return (true, false);
        }

        // Fallback: Heim gewinnt (wenn nicht noch berechnet)
        record.HomeTeamAdvanced = true;
        // Reached only in Berliner mode when the points and the top board are all level.
        SetEliminated(awayTeam, record.RoundNumber);
        return (true, false);
    }

    /// <summary>
    /// Legt einen Stichkampf-Record an.
    /// TopBoardStichkampf: 1 Brett, bei Gleichstand neuer Stichkampf (KoTieBreakCount + 1).
    /// TopNBoardsStichkampf: N Bretter, gleiches Limit.
    /// </summary>
    public TeamMatchRecord CreateTieBreakMatch(
        TeamMatchRecord parent,
        Tournament      tournament,
        Team            homeTeam,
        Team            awayTeam)
    {
        // The single-board playoff uses only the first member of each lineup. Any other mode,
        // FullMatchStichkampf included, plays the full board count and is typed
        // TopNBoardsStichkampf.
        int boardCount = tournament.TeamKoTieBreakMode == TeamKoTieBreakMode.TopBoardStichkampf
            ? 1
            : (tournament.TeamBoardCount > 0 ? tournament.TeamBoardCount : 4);

        int matchType  = tournament.TeamKoTieBreakMode == TeamKoTieBreakMode.TopBoardStichkampf
            ? (int)TeamMatchType.TopBoardStichkampf
            : (int)TeamMatchType.TopNBoardsStichkampf;

        // The parent's round number is reused, so the playoff stays in the same round and gets the
        // same colours as the parent.
        var boards = BuildBoardResults(homeTeam, awayTeam,
            parent.RoundNumber, boardCount, tournament.TeamColorScheme);

        // MatchNumber eindeutig machen: parentMatchNumber * 100 + kontinuierlicher Zähler
        int newMatchNumber = parent.MatchNumber * 100 + parent.KoTieBreakCount + 1;

        // For example, parent match 3 with no earlier playoff gets MatchNumber 301 and
        // KoTieBreakCount 1.
        return new TeamMatchRecord
        {
            TournamentId     = tournament.Id,
            RoundNumber      = parent.RoundNumber,
            MatchNumber      = newMatchNumber,
            HomeTeamId       = homeTeam.Id,
            AwayTeamId       = awayTeam.Id,
            BoardResultsJson = JsonSerializer.Serialize(boards),
            IsComplete       = false,
            MatchType        = matchType,
            KoTieBreakCount  = parent.KoTieBreakCount + 1
        };
    }

    private static int NextPowerOfTwo(int n)
    {
        // Doubles p until it reaches n. For example, 5 gives 8, 8 stays 8, and 0 or 1 give 2,
        // since the result is never below 2.
        int p = 1;
        while (p < n) p <<= 1;
        return Math.Max(p, 2);
    }
}
