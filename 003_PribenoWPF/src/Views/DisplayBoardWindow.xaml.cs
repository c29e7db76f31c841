/*
 * Runs one hall display window per view mode, either the current round's pairings (or team match
 * results) or the standings, and keeps at most one window per mode in a static registry. Each
 * window reloads its rows from the database on Loaded and then every few seconds. RenderPage cuts
 * the loaded rows into pages sized to the visible height. Paging is driven by the auto-page timer,
 * the arrow buttons and keys, and resizes or fullscreen changes re-run the page calculation.
 * Closing stops both timers, removes the window from the registry and saves its normal-state
 * bounds per mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Views;

/// <summary>
/// Vollbild-Anzeige für den Turniersaal: auf einem zweiten Monitor
/// (Hallen-Beamer/-Display) für Publikum/Spieler. Zeigt gepaarte Runde oder Rangliste
/// und paginiert automatisch bzw. per Knopf.
///
/// Eigenständiges Fenster ohne Zurück-Button, außerhalb der Navigation.
/// Die Dispatcher-Timer laufen nur solange das Fenster offen ist;
/// gestoppt werden sie in <see cref="OnClosed"/>.
/// </summary>
public partial class DisplayBoardWindow
{
    /// <summary>
    /// Must match the fixed Height of 52 on each row template's Grid in the XAML, because
    /// RowsPerPage divides the content height by this value.
    /// </summary>
    private const double RowHeight = 52;
    private const int RefreshSeconds = 5;
    private const int AutoPageSeconds = 10;

    /// <summary>
    /// Registry of the open windows keyed by mode; entries are added in Open and removed in
    /// OnClosed, so a closed window is never reactivated.
    /// </summary>
    private static readonly Dictionary<DisplayBoardMode, DisplayBoardWindow> _open = new();

    /// <summary>
    /// Lizenzsteuerung: Vollbild-Anzeige ist Premium-only.
    /// </summary>
    public static void OpenGated(AppDbContext db, DisplayBoardMode mode)
    {
        // Without the licence feature, the upgrade prompt is shown and no window is created or
        // activated.
        if (!LicenseService.Instance.IsFeatureEnabled(Feature.TournamentDisplay))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("Disp_Gate_Name"),
                LocalizationManager.T("Disp_Gate_Msg"),
                LicenseEdition.Premium);
            return;
        }
        Open(db, mode);
    }

    /// <summary>
    /// Öffnet (oder hebt hervor) das Display des gewünschten Modus. Jeder Modus hat sein
    /// eigenes Fenster — so können Paarungen und Stand gleichzeitig auf verschiedenen
    /// Monitoren laufen. Ein zweiter Aufruf desselben Modus legt nicht erneut ein Fenster
    /// darüber, sondern holt das bestehende in den Vordergrund.
    /// </summary>
    public static void Open(AppDbContext db, DisplayBoardMode mode)
    {
        if (_open.TryGetValue(mode, out var existing))
        {
            existing.Activate();
            return;
        }
        var win = new DisplayBoardWindow(db, mode);
        _open[mode] = win;
        win.Show();
    }

    /// <summary>
    /// Schließt alle noch offenen Display-Fenster.
    /// </summary>
    public static void CloseAll()
    {
        // Close runs OnClosed, which removes the entry from _open, so the loop iterates over a
        // copy to avoid changing the dictionary while enumerating it.
        foreach (var win in _open.Values.ToList()) win.Close();
        _open.Clear();
    }

    private readonly AppDbContext _db;
    private readonly DisplayBoardMode _mode;
    /// <summary>
    /// Only the list for _mode is filled by the loaders; Reload clears both when no round is
    /// paired.
    /// </summary>
    private readonly List<PairingRow> _pairingRows = new();
    private readonly List<StandingRow> _standingRows = new();
    /// <summary>
    /// Zero-based current page; RenderPage clamps it into 0.._pageCount-1 after every data or size
    /// change.
    /// </summary>
    private int _pageIndex;
    /// <summary>
    /// Starts at 1 so the modulo in the paging handlers never divides by zero, and RenderPage keeps
    /// it at least 1.
    /// </summary>
    private int _pageCount = 1;
    private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
    private readonly System.Windows.Threading.DispatcherTimer _autoPageTimer;
    private bool _fullscreen;
    /// <summary>
    /// Window state captured when entering fullscreen, restored when leaving it.
    /// </summary>
    private WindowState _restoreState;

    private DisplayBoardWindow(AppDbContext db, DisplayBoardMode mode)
    {
        InitializeComponent();
        _db = db;
        _mode = mode;
        Title = mode == DisplayBoardMode.Pairings
            ? LocalizationManager.T("Disp_Title_Pairings")
            : LocalizationManager.T("Disp_Title_Standings");
        PairingsList.Visibility = mode == DisplayBoardMode.Pairings ? Visibility.Visible : Visibility.Collapsed;
        StandingsList.Visibility = mode == DisplayBoardMode.Standings ? Visibility.Visible : Visibility.Collapsed;

        // Runs before Show is called in Open, which is required for WindowStartupLocation to take
        // effect.
        RestoreBounds_();

        UpdateAutoPageButton();

        _refreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(RefreshSeconds)
        };
        _refreshTimer.Tick += (_, _) => SafeReload();
        _refreshTimer.Start();

        _autoPageTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(AutoPageSeconds)
        };
        _autoPageTimer.Tick += (_, _) =>
        {
            // The setting is read on every tick, so toggling auto-paging takes effect at the next
            // tick without restarting the timer; with one page nothing moves.
            if (App.Settings.DisplayAutoPage && _pageCount > 1)
            {
                // Wraps around: with 3 pages, index 2 goes to (2+1)%3 = 0.
                _pageIndex = (_pageIndex + 1) % _pageCount;
                RenderPage();
            }
        };
        _autoPageTimer.Start();

        // The first load waits for Loaded so ContentHost has a laid-out ActualHeight when
        // RowsPerPage is first used.
        Loaded += (_, _) => SafeReload();
    }

    /// <summary>
    /// Robuste Variante von <see cref="Reload"/>, die jede Ausnahme verschluckt und das
    /// Fenster schließt — aus dem Refresh-Timer bzw. Loaded-Ereignis heraus gibt es
    /// keinen sinnvollen Fehlerpfad.
    /// </summary>
    private void SafeReload()
    {
        try { Reload(); }
        catch { Close(); }
    }

    private void Reload()
    {
        // Only the first tournament row is shown; with no tournament First throws, and SafeReload
        // then closes the window.
        var tournament = _db.Tournaments.First();
        TxtTournament.Text = tournament.Name;

        // Round 0 means nothing is paired yet: the header shows round 0, both row lists are
        // emptied and the empty-state text is shown instead of rows.
        if (tournament.CurrentRound == 0)
        {
            TxtContext.Text = _mode == DisplayBoardMode.Pairings
                ? string.Format(LocalizationManager.T("Disp_Header_PairingsFmt"), 0, tournament.TotalRounds)
                : string.Format(LocalizationManager.T("Disp_Header_StandingsFmt"), 0);
            _pairingRows.Clear();
            _standingRows.Clear();
            TxtEmpty.Visibility = Visibility.Visible;
            _pageIndex = 0;
            RenderPage();
            return;
        }
        TxtEmpty.Visibility = Visibility.Collapsed;

        if (_mode == DisplayBoardMode.Pairings) LoadPairings(tournament);
        else LoadStandings(tournament);

        RenderPage();
    }

    private void LoadPairings(Tournament t)
    {
        _pairingRows.Clear();

        // Datum der aktuellen Runde — rein informativ.
        DateTime? roundDate = _db.Rounds.FirstOrDefault(r => r.TournamentId == t.Id && r.RoundNumber == t.CurrentRound)?.Date;
        // The date is formatted as day.month.year with the invariant culture, so it does not
        // depend on the UI language; with no matching round or no date the suffix is empty.
        string dateSuffix = roundDate is { } rd ? " · " + rd.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "";

        if (t.IsTeamTournament)
        {
            TxtContext.Text = string.Format(LocalizationManager.T("Disp_Header_MatchesFmt"), t.CurrentRound, t.TotalRounds) + dateSuffix;
            // Team ids are mapped to names once, so each match record can be resolved without
            // further queries.
            var teamNames = _db.Teams.Where(x => x.TournamentId == t.Id).ToDictionary(x => x.Id, x => x.Name);
            var records = _db.TeamMatchRecords
                .Where(r => r.TournamentId == t.Id && r.RoundNumber == t.CurrentRound)
                .OrderBy(r => r.MatchNumber).ToList();
            foreach (var rec in records)
            {
                // An unknown team id leaves the name null; a missing home team then shows "?" and
                // a missing away team shows the bye label.
                teamNames.TryGetValue(rec.HomeTeamId, out var home);
                teamNames.TryGetValue(rec.AwayTeamId, out var away);
                // Board points use the format "0.#" with the current culture, so 2.5 : 1.5 keeps
                // one decimal and 3 : 1 shows no decimals; unfinished matches show dashes.
                string result = rec.IsComplete
                    ? $"{rec.HomeBoardPoints:0.#} : {rec.AwayBoardPoints:0.#}"
                    : "– : –";
                _pairingRows.Add(new PairingRow(rec.MatchNumber.ToString(), home ?? "?", result, away ?? Export.Localization.ExportStrings.T("Bye")));
            }
        }
        else
        {
            TxtContext.Text = string.Format(LocalizationManager.T("Disp_Header_PairingsFmt"), t.CurrentRound, t.TotalRounds) + dateSuffix;
            // Loads each pairing's white and black player with their Player records in one query,
            // sorted by board number; a pairing without a white or black player shows the bye
            // label on that side.
            var pairings = _db.Rounds
                .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player)
                .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp!.Player)
                .Where(r => r.TournamentId == t.Id && r.RoundNumber == t.CurrentRound)
                .SelectMany(r => r.Pairings).OrderBy(p => p.BoardNumber).ToList();
            string bye = Export.Localization.ExportStrings.T("Bye");
            foreach (var p in pairings)
                _pairingRows.Add(new PairingRow(p.BoardNumber.ToString(), p.WhitePlayer?.Player.FullName ?? bye, ResultLabel(p.Result), p.BlackPlayer?.Player.FullName ?? bye));
        }
    }

    private void LoadStandings(Tournament t)
    {
        _standingRows.Clear();
        TxtContext.Text = string.Format(LocalizationManager.T("Disp_Header_StandingsFmt"), t.CurrentRound);

        if (t.IsTeamTournament)
        {
            // Teams are sorted in memory by match points, then board points (both descending),
            // then starting rank ascending.
            var teams = _db.Teams.Where(x => x.TournamentId == t.Id).ToList()
                .OrderByDescending(x => x.MatchPoints).ThenByDescending(x => x.BoardPoints).ThenBy(x => x.StartingRank).ToList();
            // Ranks are counted by list position, so teams with identical scores still get
            // consecutive different ranks.
            int rank = 1;
            foreach (var team in teams)
                _standingRows.Add(new StandingRow((rank++).ToString(), team.Name, "",
                    team.MatchPoints.ToString("0"), team.BoardPoints.ToString("0.0")));
        }
        else
        {
            // Withdrawn players are left out; ordering is points, then Buchholz cut 1, full
            // Buchholz and Sonneborn-Berger, all descending, while only Buchholz cut 1 is shown in
            // the tie-break column.
            var players = _db.TournamentPlayers.Include(tp => tp.Player).Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
                .OrderByDescending(tp => tp.Points).ThenByDescending(tp => tp.BuchholzCut1).ThenByDescending(tp => tp.BuchholzFull).ThenByDescending(tp => tp.SonnebornBerger).ToList();
            int rank = 1;
            foreach (var tp in players)
                _standingRows.Add(new StandingRow((rank++).ToString(), tp.Player.FullName, tp.Player.Club ?? "",
                    tp.Points.ToString("0.0"), tp.BuchholzCut1.ToString("0.0")));
        }
    }

    /// <summary>
    /// Maps a game result to the fixed text in the result column; any value not listed, such as a
    /// game not yet played, shows the neutral dot placeholder.
    /// </summary>
    private static string ResultLabel(GameResult result) => result switch
    {
        GameResult.WhiteWin => "1 – 0",
        GameResult.BlackWin => "0 – 1",
        GameResult.Draw => "½ – ½",
        GameResult.WhiteForfeitWin => "1F– 0",
        GameResult.BlackForfeitWin => "0 –1F",
        GameResult.Bye => Export.Localization.ExportStrings.T("Bye"),
        GameResult.HalfBye => Export.Localization.ExportStrings.T("Result_HalfBye"),
        _ => "· · ·",
    };

    /// <summary>
    /// Whole rows that fit in the content area, at least 1: a height of 500 gives 500/52 = 9.6, so
    /// 9 rows; before layout (height 0) it yields 1.
    /// </summary>
    private int RowsPerPage => Math.Max(1, (int)(ContentHost.ActualHeight / RowHeight));

    private void RenderPage()
    {
        int total = _mode == DisplayBoardMode.Pairings ? _pairingRows.Count : _standingRows.Count;
        // Ceiling division: 23 rows at 9 per page give 2.56, so 3 pages; an empty list gives 0,
        // which is raised to 1 page.
        _pageCount = Math.Max(1, (int)Math.Ceiling(total / (double)RowsPerPage));
        // Pulls the index back when rows or height shrink, for example from page 3 to page 2 when
        // only 2 pages remain.
        _pageIndex = Math.Clamp(_pageIndex, 0, _pageCount - 1);

        // Page 2 (index 1) at 9 rows per page skips the first 9 rows and shows rows 10 to 18.
        int skip = _pageIndex * RowsPerPage;
        if (_mode == DisplayBoardMode.Pairings)
            PairingsList.ItemsSource = _pairingRows.Skip(skip).Take(RowsPerPage).ToList();
        else
            StandingsList.ItemsSource = _standingRows.Skip(skip).Take(RowsPerPage).ToList();

        TxtPage.Text = string.Format(LocalizationManager.T("Disp_PageFmt"), _pageIndex + 1, _pageCount);
        // Both buttons are disabled on a single page; with more pages they stay enabled because
        // paging wraps around in both directions.
        BtnPagePrev.IsEnabled = _pageCount > 1;
        BtnPageNext.IsEnabled = _pageCount > 1;
    }

    private void BtnPagePrev_Click(object sender, RoutedEventArgs e)
    {
        // Adding _pageCount keeps the value non-negative: index 0 of 3 pages goes to (0-1+3)%3 =
        // 2, the last page.
        _pageIndex = (_pageIndex - 1 + _pageCount) % _pageCount;
        RenderPage();
    }

    private void BtnPageNext_Click(object sender, RoutedEventArgs e)
    {
        _pageIndex = (_pageIndex + 1) % _pageCount;
        RenderPage();
    }

    private void BtnAutoPage_Click(object sender, RoutedEventArgs e)
    {
        // The auto-page flag is one global setting read by every display window, and it is saved
        // right away.
        App.Settings.DisplayAutoPage = !App.Settings.DisplayAutoPage;
        App.Settings.Save();
        UpdateAutoPageButton();
    }

    /// <summary>
    /// The button shows the action it performs: pause while auto-paging is on, play when it is off.
    /// </summary>
    private void UpdateAutoPageButton() => BtnAutoPage.Content = App.Settings.DisplayAutoPage ? "⏸" : "▶▶";

    // Größe kann sich jederzeit ändern (z.B. beim Aufziehen oder Wechsel Fenster/Vollbild):
    // Zeilenzahl pro Seite neu ausrechnen.
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e) => RenderPage();

    private void ToggleFullscreen()
    {
        if (!_fullscreen)
        {
            // Saved before anything changes so leaving fullscreen returns to Normal or Maximized
            // as it was.
            _restoreState = WindowState;
            _fullscreen = true;
            // MahApps window properties: with the title bar hidden and the taskbar ignored, the
            // maximized window covers the whole screen.
            IgnoreTaskbarOnMaximize = true;
            ShowTitleBar = false;
            // Erst auf Normal, dann auf Maximiert schalten, damit der Vollbildmodus
            // auch aus einem bereits maximierten Fenster neu angewendet wird.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            _fullscreen = false;
            IgnoreTaskbarOnMaximize = false;
            ShowTitleBar = true;
            WindowState = _restoreState;
        }
        // Der sichtbare Bereich hat sich geändert — die Zeilenzahl pro Seite neu berechnen.
        RenderPage();
    }

    private void BtnFullscreen_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();

    // Doppelklick in die Fensterfläche schaltet den Vollbildmodus um.
    private void Content_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double click toggles; single clicks in the content area do nothing.
        if (e.ClickCount == 2) ToggleFullscreen();
    }

    // Tastenkürzel: F11 = Vollbild an/aus, Esc = Vollbild verlassen,
    // Rechts/Bild ab = nächste Seite, Links/Bild auf = vorige Seite.
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F11:
                ToggleFullscreen();
                e.Handled = true;
                break;
            case Key.Escape:
                // Escape is handled only in fullscreen, so it does nothing in a normal window and
                // is not marked handled there.
                if (_fullscreen)
                {
                    ToggleFullscreen();
                    e.Handled = true;
                }
                break;
            case Key.Right or Key.Next:
                // The click handlers do not use their arguments, so the keys can call them
                // directly with null event args.
                BtnPageNext_Click(this, null!);
                e.Handled = true;
                break;
            case Key.Left or Key.Prior:
                BtnPagePrev_Click(this, null!);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Pro Ansichtsmodus eigener Speicher für Position/Größe, damit sich die
    /// beiden Fenster nicht gegenseitig überschreiben.
    /// </summary>
    private string BoundsSetting
    {
        get => _mode == DisplayBoardMode.Pairings
            ? App.Settings.DisplayPairingsBounds
            : App.Settings.DisplayStandingsBounds;
        set
        {
            if (_mode == DisplayBoardMode.Pairings) App.Settings.DisplayPairingsBounds = value;
            else App.Settings.DisplayStandingsBounds = value;
        }
    }

    /// <summary>
    /// Letzte Position/Größe wiederherstellen — fehlt sie oder läge das Fenster
    /// (z.B. nach abgesteckten Monitoren) außerhalb des sichtbaren Bereichs, erscheint es
    /// zentriert auf dem Bildschirm.
    /// </summary>
    private void RestoreBounds_()
    {
        // Stored format is "left,top,width,height" with invariant-culture numbers, matching the
        // string written in OnClosed.
        var parts = BoundsSetting.Split(',');
        if (parts.Length != 4
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double left)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double top)
            || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double width)
            || !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double height)
            || left + width <= SystemParameters.VirtualScreenLeft + 40
            || left >= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 40
            || top + height <= SystemParameters.VirtualScreenTop + 40
            || top >= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 40)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }
        Left = left; Top = top; Width = width; Height = height;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timers keeps their Tick handlers from reloading or rendering a window that
        // has already closed.
        _refreshTimer.Stop();
        _autoPageTimer.Stop();
        // Freeing the mode lets the next Open call create a new window for it.
        _open.Remove(_mode);
        // Nur die normale Fenstergröße merken — im Vollbildmodus (oder minimiert) ist
        // Left/Top/Width/Height nicht die vom Nutzer bestimmte Position.
        if (!_fullscreen && WindowState == WindowState.Normal)
        {
            // Invariant culture keeps the decimal point parseable by RestoreBounds_ regardless of
            // the UI language.
            BoundsSetting = $"{Left.ToString(CultureInfo.InvariantCulture)},{Top.ToString(CultureInfo.InvariantCulture)},{Width.ToString(CultureInfo.InvariantCulture)},{Height.ToString(CultureInfo.InvariantCulture)}";
            App.Settings.Save();
        }
        base.OnClosed(e);
    }

    /// <summary>
    /// Property names must match the Binding paths in the XAML row templates; every value is
    /// preformatted text.
    /// </summary>
    private sealed record PairingRow(string Board, string White, string Result, string Black);
    private sealed record StandingRow(string Rank, string Name, string Info, string Score, string Tb);
}
