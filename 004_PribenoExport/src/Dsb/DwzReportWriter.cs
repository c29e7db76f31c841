/*
 * Turns a tournament's players and results into one namespaced XML report document. Build first
 * gathers games with CollectGames, which reads team board results from JSON or individual pairings
 * round by round. CollectPlayers then keeps only players who appear in some game, and BuildRoster
 * numbers them from 1. Games then refer to players by that number rather than by their ids. The
 * root holds a file header, tournament data, the player list and the game list in that order.
 * Build throws InvalidOperationException for a blank tournament UUID, a player without a birth
 * year, or a result with no code.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Pribeno.Core.Models;

namespace Pribeno.Export.Dsb;

/// <summary>
/// Pure translation: tournament data -> DWZ report XML document.
/// </summary>
public static class DwzReportWriter
{
    /// <summary>
    /// Every element name is prefixed with this namespace, so the whole document sits in a single
    /// namespace.
    /// </summary>
    private static readonly XNamespace Ns = bz.ci.BX();

    public static XDocument Build(DwzReportInput input)
    {
        // The check runs before any collection work, so a report lacking the UUID fails before
        // anything is built.
        if (string.IsNullOrWhiteSpace(input.Tournament.DsbTournamentUuid))
        {
            throw new InvalidOperationException(bz.ci.ak());
        }

        var games = CollectGames(input);
        // Games must be collected first, because players are filtered down to the ids that occur
        // in them.
        var players = CollectPlayers(input, games);
        // The lookup for each player cannot miss, since the roster is built from the same list. A
        // game whose player id is missing from input.Players does miss in BuildGame and raises
        // KeyNotFoundException.
        Dictionary<int, int> roster = BuildRoster(players);

        var root = new XElement(
            Ns + bz.ci.aL(),
            new XAttribute(bz.ci.al(), bz.ci.aM()),
            BuildFileHeader(input),
            BuildTournamentData(input, games),
            new XElement(Ns + bz.ci.am(),
                players.Select(player => BuildPlayer(player, roster[player.Id]))),
            new XElement(
                Ns + bz.ci.aN(),
                games.Select(game => BuildGame(game, roster))));

        // A null standalone argument means no standalone attribute is written in the declaration.
        return new XDocument(new XDeclaration(bz.ci.an(), bz.ci.aO(), null), root);
    }

    private static XElement BuildFileHeader(DwzReportInput input)
    {
        Tournament tournament = input.Tournament;

        // The first non-blank of the three is used, trimmed; if all are blank, a fixed fallback is
        // used.
        string sender = FirstNonBlank(
            input.Sender,
            tournament.Arbiter,
            tournament.Organizer) ?? bz.ci.ao();

        // Passing both CreationUtc and FileUuid makes the header repeatable; otherwise each build
        // gets the current time and a fresh Guid.
        DateTime creationDate = input.CreationUtc ?? DateTime.UtcNow;

        return new XElement(
            Ns + bz.ci.aP(),
            new XElement(Ns + bz.ci.ap(), creationDate.ToString(bz.ci.aQ())),
            new XElement(Ns + bz.ci.aq(), sender),
            new XElement(Ns + bz.ci.aR(), input.System),
            new XElement(Ns + bz.ci.ar(), (input.FileUuid ?? Guid.NewGuid()).ToString()));
    }

    private static XElement BuildTournamentData(
        DwzReportInput input,
        List<PairingOutcome> games)
    {
        Tournament tournament = input.Tournament;

        // The declared round count can lag behind the results (e.g. a
        // tournament without a fixed round count), so declare at least the
        // highest round reported.
        int highestRound = games.Count > 0 ? games.Max(p=>p.RoundNumber) : tournament.CurrentRound;
        // The result is never below 1. For example, TotalRounds 0 with games up to round 7 gives
        // 7, while TotalRounds 9 with games up to round 7 gives 9.
        int totalRounds = Math.Max(Math.Max(1, tournament.TotalRounds),
            highestRound);

        // Falls back from EndDate to the latest dated round, then to StartDate. Max over nullable
        // dates ignores nulls and yields null when no round has a date.
        DateTime lastRoundDate = tournament.EndDate ??
                                 input.Rounds
                                     .Where(round => round.Date.HasValue)
                                     .Select(round => round.Date)
                                     .Max() ??
                                 tournament.StartDate;

        var result = new XElement(
            Ns + bz.ci.aS(),
            new XElement(Ns + bz.ci.@as(), tournament.DsbTournamentUuid),
            new XElement(Ns + bz.ci.aT(), tournament.Name),
            new XElement(Ns + bz.ci.at(), TournamentTypeLabel(tournament)),
            new XElement(Ns + bz.ci.aU(), TimeControlLabel(tournament)),
            new XElement(Ns + bz.ci.au(), totalRounds),
            new XElement(Ns + bz.ci.aV(), tournament.StartDate.ToString(bz.ci.av())),
            new XElement(Ns + bz.ci.aW(), lastRoundDate.ToString(bz.ci.av())),
            new XElement(Ns + bz.ci.aw(), tournament.Location));

        // The category element is optional; it is appended only when CategoryCode maps the
        // category.
        string? category = CategoryCode(tournament.Category);

        if (category != null)
        {
            result.Add(new XElement(Ns + bz.ci.aX(), category));
        }

        return result;
    }

    internal static string TournamentTypeLabel(Tournament tournament)
    {
        // Modes other than Swiss and Knockout share the default part.
        string modePrefix = tournament.Mode switch
        {
            TournamentMode.Swiss => bz.ci.ax(),
            TournamentMode.Knockout => bz.ci.aY(),
            _ => bz.ci.ay()
        };

        // The label is the team-or-individual part followed by the mode part.
        return (tournament.IsTeamTournament ? bz.ci.az() : bz.ci.aZ()) + modePrefix;
    }

    internal static string TimeControlLabel(Tournament tournament)
    {
        // Explicit seconds take precedence, and the TimeControl enum is used only when TcSeconds
        // is zero or negative.
        if (tournament.TcSeconds > 0)
        {
            // Integer division drops the remainder. For example, 5400 seconds gives 90 and 90
            // seconds gives 1.
            string tc = $"{tournament.TcSeconds / 60}{bz.ci.BA()}";

            // The second phase is appended only when the flag is set and its time is positive; the
            // move limit is printed as stored.
            if (tournament.TcTwoPhase && tournament.TcTime2Secs > 0)
            {
                tc +=
                    $"{bz.ci.Ba()}{tournament.TcMoveLimit}{bz.ci.BB()}{tournament.TcTime2Secs / 60}{bz.ci.Bb()}";
            }

            if (tournament.TcIncrement > 0)
            {
                // The increment is printed as stored, not divided into minutes.
                tc += $"{bz.ci.BC()}{tournament.TcIncrement}{bz.ci.Bc()}";
            }

            return tc;
        }

        string tcLabel = tournament.TimeControl switch
        {
            TimeControl.Rapid => bz.ci.BD(),
            TimeControl.Blitz => bz.ci.Bd(),
            TimeControl.Bullet => bz.ci.BE(),
            _ => bz.ci.Be()
        };

        return tcLabel;
    }

    private static string? CategoryCode(TournamentCategory category)
    {
        // A null result means the category element is left out.
        return category switch
        {
            TournamentCategory.Open => bz.ci.BF(),
            TournamentCategory.Seniors => bz.ci.Bf(),
            TournamentCategory.Youth => bz.ci.Bf(),
            _ => null
        };
    }

    internal static List<TournamentPlayer> CollectPlayers(DwzReportInput input, List<PairingOutcome> pairings)
    {
        // The ids of both colours are gathered, and a null side of a bye adds nothing.
        HashSet<int> participating = [];

        foreach (PairingOutcome pairing in pairings)
        {
            if (pairing.WhiteTpId is int white)
            {
                participating.Add(white);
            }

            if (pairing.BlackTpId is int black)
            {
                participating.Add(black);
            }
        }

        // Ordering by StartingRank and then by Id keeps roster numbers stable even when ranks tie.
        return input.Players
            .Where(player => participating.Contains(player.Id))
            .OrderBy(player => player.StartingRank)
            .ThenBy(player => player.Id)
            .ToList();
    }

    internal static Dictionary<int, int> BuildRoster(List<TournamentPlayer> players)
    {
        Dictionary<int, int> result = new Dictionary<int, int>();

        for (int index = 0; index < players.Count; index++)
        {
            // Numbers follow list order. For example, ids 12, 5 and 40 in that order get 1, 2 and
            // 3.
            result[players[index].Id] = index + 1;
        }

        return result;
    }

    private static XElement BuildPlayer(
        TournamentPlayer player,
        int roster)
    {
        Player master = player.Player;

        var row = new XElement(
            Ns + bz.ci.BG(),
            new XElement(Ns + bz.ci.Bg(), roster));

        // Elements appear in the order of these Add calls. Optional ones are added only when their
        // value passes its check, while last and first names are always written.
        if (!string.IsNullOrWhiteSpace(master.DwzId))
        {
            row.Add(new XElement(Ns + bz.ci.BH(), master.DwzId.Trim()));
        }

        row.Add(new XElement(Ns + bz.ci.Bh(), master.LastName));
        row.Add(new XElement(Ns + bz.ci.BI(), master.FirstName));

        // Birth year is mandatory: fail here with a player-specific message
        // rather than producing a file that will be rejected.
        if (master.BirthYear is not > 0)
        {
            throw new InvalidOperationException(
                $"{bz.ci.BJ()}{master.LastName}{bz.ci.aa()}{master.FirstName}{bz.ci.Bj()}");
        }

        // Value cannot be null here, because the check above throws for null or non-positive
        // years.
        row.Add(new XElement(Ns + bz.ci.Bi(), master.BirthYear.Value.ToString(bz.ci.aB())));

        // The trimmed Vkz is written only when it matches the pattern.
        string? vkz = master.Vkz?.Trim();

        if (vkz != null && Regex.IsMatch(vkz, bz.ci.BK()))
        {
            row.Add(new XElement(Ns + bz.ci.Bk(), vkz));
        }

        // For example, "007" parses and is written as 7, while "abc", 0 and 100000 are left out.
        if (int.TryParse(master.MemberNo, out int memberNo) && memberNo is >= 1 and <= 99999)
        {
            row.Add(new XElement(Ns + bz.ci.BL(), memberNo));
        }

        if (!string.IsNullOrWhiteSpace(master.Club))
        {
            row.Add(new XElement(Ns + bz.ci.Bl(), master.Club.Trim()));
        }

        // The rating is written only together with a positive FIDE id, and only within 1 to 5000.
        if (long.TryParse(master.FideId, out long fideId) && fideId > 0)
        {
            row.Add(new XElement(Ns + bz.ci.BM(), fideId));

            if (master.FideRating is > 0 and <= 5000)
            {
                row.Add(new XElement(Ns + bz.ci.Bm(), master.FideRating.Value));
            }
        }

        string gender = master.Gender;

        // The exact string comparison is case-sensitive, so any other spelling leaves the element
        // out.
        if (gender == bz.ci.BN() || gender == bz.ci.Bn())
        {
            row.Add(new XElement(Ns + bz.ci.BO(), master.Gender));
        }

        return row;
    }

    internal static List<PairingOutcome> CollectGames(DwzReportInput input)
    {
        Tournament tournament = input.Tournament;
        var result = new List<PairingOutcome>();

        // A team tournament with no match records falls through to the individual pairing path
        // below.
        if (tournament.IsTeamTournament && input.TeamMatches.Count > 0)
        {
            // Takes the first dated entry per round number, and rounds without a date are absent.
            // GetValueOrDefault therefore yields a null date for them.
            Dictionary<int, DateTime?> roundDates = input.Rounds
                .Where(round => round.Date.HasValue)
                .GroupBy(round => round.RoundNumber)
                .ToDictionary(group => group.Key, group => group.First().Date);

            // Only matches with MatchType 0 are read, in round order and then by match number, so
            // the game order is deterministic.
            foreach (TeamMatchRecord match in input.TeamMatches
                         .Where(match => match.MatchType == 0)
                         .OrderBy(match => match.RoundNumber)
                         .ThenBy(match => match.MatchNumber))
            {
                List<BoardResultEntry> boards;

                try
                {
                    // Malformed JSON skips the whole match, and a JSON null yields an empty board
                    // list.
                    boards = JsonSerializer.Deserialize<List<BoardResultEntry>>(match.BoardResultsJson)
                             ?? new List<BoardResultEntry>();
                }
                catch
                {
                    continue;
                }

                foreach (BoardResultEntry board in boards.OrderBy(board => board.Board))
                {
                    // A board with neither player is dropped, while a board with one side missing
                    // is kept as a bye.
                    if (board.WhiteTpId is null && board.BlackTpId is null)
                    {
                        continue;
                    }

                    // The integer result is cast without checking; a value with no code later
                    // makes BuildGame throw.
                    result.Add(new PairingOutcome(
                        match.RoundNumber,
                        roundDates.GetValueOrDefault(match.RoundNumber),
                        board.WhiteTpId,
                        board.BlackTpId,
                        (GameResult)board.Result));
                }
            }

            return result;
        }

        // Tie-break handling applies only to individual knockout tournaments.
        bool knockOutTieBreaks =
            tournament.Mode == TournamentMode.Knockout &&
            !tournament.IsTeamTournament;

        foreach (Round round in input.Rounds.OrderBy(round => round.RoundNumber))
        {
            foreach (Pairing pairing in round.Pairings.OrderBy(pairing => pairing.BoardNumber))
            {
                if (pairing.WhitePlayerId is null && pairing.BlackPlayerId is null)
                {
                    continue;
                }

                GameResult outcome = pairing.Result;

                bool decidedByTieBreak = knockOutTieBreaks && pairing.TieBreakCount > 0;

                // For example, a knockout game with TieBreakCount 2 and WhiteWins is reported as
                // Draw. Forfeit results are left unchanged.
                if (decidedByTieBreak && outcome is GameResult.WhiteWins or GameResult.BlackWins)
                {
                    outcome = GameResult.Draw;
                }

                result.Add(new PairingOutcome(round.RoundNumber, round.Date, pairing.WhitePlayerId, pairing.BlackPlayerId, outcome));
            }
        }

        return result;
    }

    internal static (string First, string Second)? ResultCodes(
        GameResult result,
        bool whiteAbsent,
        bool blackAbsent)
    {
        // When a side is absent, the result is ignored except for HalfPointBye. The present side
        // gets the forfeit-win code and the absent side the forfeit-loss code. For a half-point
        // bye, the present side gets the draw code and the absent side the code a loser gets in a
        // played game.
        if (whiteAbsent || blackAbsent)
        {
            bool halfBye = result == GameResult.HalfPointBye;

            return blackAbsent
                ? (halfBye ? (bz.ci.BQ(), bz.ci.Bp()) : (bz.ci.BP(), bz.ci.Bo()))
                : (halfBye ? (bz.ci.Bp(), bz.ci.BQ()) : (bz.ci.Bo(), bz.ci.BP()));
        }

        // With both players present, Bye is coded like a white forfeit win. Ongoing and any
        // unlisted value fall to default and return null.
        switch (result)
        {
            case GameResult.WhiteWins:
                return (bz.ci.Bq(), bz.ci.Bp());
            case GameResult.BlackWins:
                return (bz.ci.Bp(), bz.ci.Bq());
            case GameResult.Draw:
                return (bz.ci.BQ(), bz.ci.BQ());
            case GameResult.WhiteWinsForfeit:
                return (bz.ci.BP(), bz.ci.Bo());
            case GameResult.BlackWinsForfeit:
                return (bz.ci.Bo(), bz.ci.BP());
            case GameResult.BothLoseForfeit:
                return (bz.ci.Bo(), bz.ci.Bo());
            case GameResult.Bye:
                return (bz.ci.BP(), bz.ci.Bo());
            case GameResult.HalfPointBye:
                return (bz.ci.BQ(), bz.ci.Bp());
            default:
                return null;
        }
    }

    private static XElement BuildGame(PairingOutcome outcome, Dictionary<int, int> roster)
    {
        // A side counts as absent exactly when its tournament player id is null.
        bool whiteAbsent = outcome.WhiteTpId is null;
        bool blackAbsent = outcome.BlackTpId is null;

        (string First, string Second)? pair = ResultCodes(outcome.Result, whiteAbsent, blackAbsent);

        if (pair is null)
        {
            // The message includes the round number so the offending game can be found.
            throw new InvalidOperationException(
                $"{bz.ci.BR()}{outcome.RoundNumber}{bz.ci.Br()}");
        }

        (string firstResult, string secondResult) = pair.Value;

        var element = new XElement(
            Ns + bz.ci.BS(),
            new XElement(Ns + bz.ci.Bs(), outcome.RoundNumber));

        // The date element is written only when the round or match had a date.
        if (outcome.Date is DateTime date)
        {
            element.Add(new XElement(Ns + bz.ci.BT(), date.ToString(bz.ci.av())));
        }

        // A present side is written as its roster number, and an absent side as a fixed
        // placeholder element.
        element.Add(!whiteAbsent
            ? new XElement(Ns + bz.ci.Bt(), roster[outcome.WhiteTpId!.Value])
            : new XElement(Ns + bz.ci.BU(), bz.ci.Bu()));
        element.Add(!blackAbsent
            ? new XElement(Ns + bz.ci.BV(), roster[outcome.BlackTpId!.Value])
            : new XElement(Ns + bz.ci.Bv(), bz.ci.Bu()));
        // The first code belongs to white and the second to black, matching the tuple order of
        // ResultCodes.
        element.Add(new XElement(Ns + bz.ci.BW(), firstResult));
        element.Add(new XElement(Ns + bz.ci.Bw(), secondResult));

        return element;
    }

    private static string? FirstNonBlank(params string?[] values)
    {
        // Only the chosen value is trimmed, and the method returns null when every value is null
        // or whitespace.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }

    /// <summary>
    /// Gives team board results and individual pairings one common shape. Its ids match
    /// TournamentPlayer.Id, as CollectPlayers and the roster expect.
    /// </summary>
    internal sealed record PairingOutcome(
        int RoundNumber,
        DateTime? Date,
        int? WhiteTpId,
        int? BlackTpId,
        GameResult Result)
    {
        /// <summary>
        /// True only for an Ongoing result with both players present.
        /// </summary>
        public bool IsPending => Result == GameResult.Ongoing && WhiteTpId.HasValue && BlackTpId.HasValue;
    }
}
