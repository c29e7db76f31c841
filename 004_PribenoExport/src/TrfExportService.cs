/*
 * Turns a tournament, its players and its rounds into a TRF model and writes it as bytes. Export
 * checks the licence, then calls BuildModel, which sorts players by starting rank and rounds by
 * number, ranks players from the standings, and gives each player one entry per round.
 */
using Pribeno.Core.Fide;
using Pribeno.Core.Models;
using Pribeno.Core.Licensing;
using Pribeno.Core.Services;

namespace Pribeno.Export;

/// <summary>v0.6.37: TRF(x)-тежм үүсгэх (FIDE экспортлох) үйлчилгээ.</summary>
public static class TrfExportService
{
    public static void Export(Tournament t, List<TournamentPlayer> players, List<Round> rounds, string filePath)
    {
        // The licence check runs before the model is built, so nothing is written without the
        // feature.
        LicenseService.Instance.RequireFeature(Feature.TrfExport);
        TrfTournament tt = BuildModel(t, players, rounds);
        File.WriteAllBytes(filePath, TrfWriter.WriteBytes(tt, TrfWriteMode.Full));
    }

    public static TrfTournament BuildModel(Tournament t, List<TournamentPlayer> players, List<Round> rounds)
    {
        List<TournamentPlayer> active = players.OrderBy(p => p.StartingRank).ToList();
        // Sorting keeps each player's round entries in round-number order.
        List<Round> rs = rounds.OrderBy(r => r.RoundNumber).ToList();
        // Every player is counted, withdrawn ones included, since every player gets a row below.
        int n = active.Count;
        // The rank field holds the final standing; withdrawn players, left out of the standings,
        // take the places after everyone ranked.
        List<TournamentPlayer> places = new TournamentService().GetStandings(t, players)
            .Concat(active.Where(p => p.IsWithdrawn)).ToList();
        // The federation is fixed and a missing end date repeats the start date. TotalRounds takes
        // the larger count, so 7 planned rounds with current round 9 gives 9. The first-round
        // colour is 'b' only under the Black rule.
        TrfTournament tt = new()
        {
            Name = t.Name ?? "",
            City = t.Location,
            Federation = "MGL",
            StartDate = t.StartDate,
            EndDate = t.EndDate ?? t.StartDate,
            NumberOfPlayers = n,
            RatedPlayers = n,
            NumberOfTeams = 0,
            TypeDescription = "Swiss System " + (t.IsTeamTournament ? "(team)" : "(individual)"),
            Arbiter = t.Arbiter ?? "",
            TimeControlText = TimeControlText(t.TimeControl),
            TotalRounds = Math.Max(t.TotalRounds, t.CurrentRound),
            FirstRoundColorOfRankOne = t.FirstRoundColor == FirstRoundColorRule.Black ? 'b' : 'w',
        };

        foreach (TournamentPlayer tp in active)
        {
            // Trimming drops the separator when a part is empty: an empty first name turns "Kim, "
            // into "Kim".
            string name = (tp.Player.LastName + ", " + tp.Player.FirstName).Trim(',', ' ');
            // A missing rating becomes 0, and birth year 1990 becomes "1990/01/01". A player
            // absent from places gets rank 0, since IndexOf returns -1.
            TrfPlayer tr = new TrfPlayer
            {
                StartNo = tp.StartingRank,
                Title = tp.Player.Title ?? "",
                Name = name,
                Rating = tp.RatingAtStart ?? 0,
                FideId = tp.Player.FideId ?? "",
                BirthDate = tp.Player.BirthYear is > 0 ? $"{tp.Player.BirthYear:0000}/01/01" : "",
                Points = tp.Points,
                Rank = places.IndexOf(tp) + 1,
            };
            foreach (Round round in rs)
            {
                // Only the first pairing listing the player counts; with none, the entry is
                // opponent 0, colour '-' and result 'Z'.
                Pairing? pr = round.Pairings.FirstOrDefault(px => px.WhitePlayerId == tp.Id || px.BlackPlayerId == tp.Id);
                if (pr == null) { tr.Rounds.Add(new TrfRound(0, '-', 'Z')); continue; }
                // A bye is checked before colour, since a bye pairing has no real opponent to look
                // up; a half-point bye is 'H', every other bye 'U'.
                if (pr.IsBye) { tr.Rounds.Add(new TrfRound(0, '-', pr.Result == GameResult.HalfPointBye ? 'H' : 'U')); continue; }
                bool white = pr.WhitePlayerId == tp.Id;
                int? oppId = white ? pr.BlackPlayerId : pr.WhitePlayerId;
                TournamentPlayer? opp = active.FirstOrDefault(o => o.Id == oppId);
                int opponentNo = opp?.StartingRank ?? 0;
                // Results are read from this player's side: BlackWins is '0' for White and '1' for
                // Black, a double forfeit is '-' for both, and unlisted results are a blank.
                char res = pr.Result switch
                {
                    GameResult.WhiteWins => white ? '1' : '0',
                    GameResult.BlackWins => white ? '0' : '1',
                    GameResult.Draw => '=',
                    GameResult.WhiteWinsForfeit => white ? '+' : '-',
                    GameResult.BlackWinsForfeit => white ? '-' : '+',
                    GameResult.BothLoseForfeit => '-',
                    _ => ' ',
                };
                tr.Rounds.Add(new TrfRound(opponentNo, white ? 'w' : 'b', res));
            }
            tt.Players.Add(tr);
        }
        return tt;
    }

    /// <summary>
    /// Any time control not listed maps to "-".
    /// </summary>
    private static string TimeControlText(TimeControl tc) => tc switch
    {
        TimeControl.Standard => "90 min + 30sec per move",
        TimeControl.Rapid => "15 min + 10sec per move",
        TimeControl.Blitz => "5 min + 3sec per move",
        TimeControl.Bullet => "1 min + 0sec per move",
        _ => "-",
    };
}
