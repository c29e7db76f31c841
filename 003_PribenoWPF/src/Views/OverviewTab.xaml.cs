/*
 * Builds a read-only overview of one tournament from the injected database context: a header, the
 * list of active players, the pairings of the current round and the standings. Load reads the
 * first tournament row and returns without touching the grids if there is none. Load runs when the
 * control raises Loaded and when the refresh button is clicked. Each section runs its own query
 * and binds a list of string-only row records, so the grids show text that is already formatted.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Pribeno.Core.Models;
using Pribeno.Data;
using Microsoft.EntityFrameworkCore;

namespace Pribeno.WPF.Views;

public partial class OverviewTab: UserControl
{
    private readonly AppDbContext _db;

    public OverviewTab(AppDbContext db)
    {
        InitializeComponent();
        _db = db;
        // Hooking Loaded means the data is read again whenever the control raises that event, not
        // only once in the constructor.
        Loaded += (_, _)=> Load();
    }

    public void Load()
    {
        var t = _db.Tournaments.FirstOrDefault();
        // With no tournament row, the header and all three grids keep whatever they showed before.
        if (t == null) return;

        // Header
        TxtOverviewHeader.Text = t.CurrentRound == 0
            ? "Turnier noch nicht gestartet"
            : $"Runde {t.CurrentRound} von {t.TotalRounds}  ·  {t.Name}";

        // Teilnehmerliste
        LoadPlayers(t);

        // Aktuelle Paarungen
        LoadPairings(t);

        // Rangliste
        LoadStandings(t);
    }

    private void LoadPlayers(Tournament t)
    {
        var players = _db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
            .OrderBy(tp => tp.StartingRank)
            .ToList();

        // Points use one decimal in the current culture, so 2.5 becomes "2.5" or "2,5" and 3
        // becomes "3.0".
        PlayersOverviewGrid.ItemsSource = players.Select(tp => new OverviewPlayerRow
        {
            Rank   = tp.StartingRank.ToString(),
            Name   = tp.Player.FullName,
            Points = tp.Points.ToString("0.0"),
        }).ToList();
    }

    private void LoadPairings(Tournament t)
    {
        // Round zero means the tournament has not started, so the pairings grid is cleared instead
        // of queried.
        if (t.CurrentRound == 0)
        {
            TxtRoundTitle.Text = "Aktuelle Runde";
            PairingsOverviewGrid.ItemsSource = null;
            return;
        }

        TxtRoundTitle.Text = $"Runde {t.CurrentRound}";

        // Both colour sides are loaded together with their Player so FullName can be read. A side
        // may be null, which is how a bye pairing is stored.
        var round = _db.Rounds
            .Include(r => r.Pairings)
                .ThenInclude(p => p.WhitePlayer)
                    .ThenInclude(tp => tp!.Player)
            .Include(r => r.Pairings)
                .ThenInclude(p => p.BlackPlayer)
                    .ThenInclude(tp => tp!.Player)
            .FirstOrDefault(r => r.TournamentId == t.Id
                              && r.RoundNumber == t.CurrentRound);

        if (round == null)
        {
            PairingsOverviewGrid.ItemsSource = null;
            return;
        }

        // Rows are sorted by board number, and an empty side is shown as "Freilos".
        PairingsOverviewGrid.ItemsSource = round.Pairings
            .OrderBy(p => p.BoardNumber)
            .Select(p => new OverviewPairingRow
            {
                Board  = p.BoardNumber.ToString(),
                White  = p.WhitePlayer?.Player.FullName ?? "Freilos",
                Result = ResultLabel(p.Result),
                Black  = p.BlackPlayer?.Player.FullName ?? "Freilos"
            }).ToList();
    }

    private void LoadStandings(Tournament t)
    {
        // Ties on points are broken by BuchholzCut1 and then by BuchholzFull. Place comes from
        // list position, so fully tied players still get distinct places, for example 1, 2 and 3
        // for scores 3.0, 3.0 and 2.5.
        var players = _db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
            .OrderByDescending(tp => tp.Points)
            .ThenByDescending(tp => tp.BuchholzCut1)
            .ThenByDescending(tp => tp.BuchholzFull)
            .ToList();

        StandingsOverviewGrid.ItemsSource = players.Select((tp, i) => new OverviewStandingRow
        {
            Place  = (i + 1).ToString(),
            Name   = tp.Player.FullName,
            Points = tp.Points.ToString("0.0"),
            Buch   = tp.BuchholzCut1.ToString("0.0")
        }).ToList();
    }

    /// <summary>
    /// Any result not listed, such as a game not yet played, is shown as dots.
    /// </summary>
    static string ResultLabel(GameResult r) => r switch
    {
        GameResult.WhiteWins => "1 – 0",
        GameResult.BlackWins => "0 – 1",
        GameResult.Draw      => "½ – ½",
        GameResult.WhiteWinsForfeit => "1F– 0",
        GameResult.BlackWinsForfeit => "0 –1F",
        GameResult.Bye       => "Freilos",
        _                    => "· · ·"
    };

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Load();
}

public record OverviewPlayerRow
{
    public string Rank   { get; init; } = "";
    public string Name   { get; init; } = "";
    public string Points { get; init; } = "";
}

public record OverviewPairingRow
{
    public string Board  { get; init; } = "";
    public string White  { get; init; } = "";
    public string Result { get; init; } = "";
    public string Black  { get; init; } = "";
}

public record OverviewStandingRow
{
    public string Place  { get; init; } = "";
    public string Name   { get; init; } = "";
    public string Points { get; init; } = "";
    public string Buch   { get; init; } = "";
}
