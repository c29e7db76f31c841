/*
 * Shows a dashboard for the first tournament in the database, or only the club logo and sync
 * status when none exists. The constructor loads the logo, then fills the hero texts, stat cards,
 * current-round pairings and a newest-first activity log from EF Core queries. While the page is
 * loaded it listens to the host window's sync controller and updates a status pill on the UI
 * thread. Navigation buttons pass requests to the hosting MainWindow. The rating button checks
 * license features, re-queries players and rounds, and opens a modal window with the calculated
 * ratings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;
using Pribeno.WPF.Services;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Views;

public partial class DashboardPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Kept for the rating button, which re-queries the database on each click; the constructor
    /// uses its own parameter.
    /// </summary>
    private readonly AppDbContext? _db;
    /// <summary>
    /// Set only between Loaded and Unloaded; null means no sync controller is hooked and the pill
    /// stays collapsed.
    /// </summary>
    private Services.Sync.SyncHostController? _syncCtl;

    public DashboardPage(AppDbContext db)
    {
        InitializeComponent();
        _db = db;
        // Returning here also skips hooking Loaded and Unloaded, so with a null context the logo,
        // sync pill and tournament panels keep their XAML defaults.
        if (db is null) return;

        // Subscribe to sync events only while visible (the page holds a long-lived
        // reference to the controller; unsubscribing on Unloaded keeps GC sane).
        Loaded += (_, _) => HookSyncStatus();
        Unloaded += (_, _) => UnhookSyncStatus();

        LoadClubLogo();

        // No ordering is applied, so with several tournaments the row returned is whichever the
        // database yields first; with none, the no-tournament panel is left as the XAML sets it.
        var tournament = db.Tournaments.FirstOrDefault();
        if (tournament is null) return;
        ShowTournamentInfo(db, tournament);
    }

    private void HookSyncStatus()
    {
        // Unhooking first means a repeated Loaded, such as the page being shown again, cannot
        // attach the handlers twice.
        UnhookSyncStatus();
        // If the page is not inside a MainWindow, or it has no controller, the field stays null.
        _syncCtl = (Window.GetWindow(this) as MainWindow)?.SyncController;
        if (_syncCtl != null)
        {
            _syncCtl.RunningChanged += OnSyncStatusChanged;
            _syncCtl.ClientsChanged += OnSyncStatusChanged;
        }
        // Runs even without a controller, so the pill is collapsed in that case.
        UpdateSyncPill();
    }

    private void UnhookSyncStatus()
    {
        if (_syncCtl == null) return;
        _syncCtl.RunningChanged -= OnSyncStatusChanged;
        _syncCtl.ClientsChanged -= OnSyncStatusChanged;
        // Clearing the field makes a second unhook a no-op and tells UpdateSyncPill there is
        // nothing to show.
        _syncCtl = null;
    }

    private void OnSyncStatusChanged(object? sender, EventArgs e)
    {
        // Events can fire from background threads — marshal to the UI dispatcher.
        Dispatcher.Invoke(UpdateSyncPill);
    }

    private void UpdateSyncPill()
    {
        // A local copy guards against the field being cleared by Unloaded while this runs.
        var ctl = _syncCtl;
        if (ctl == null || !ctl.Session.Enabled)
        {
            PillSync.Visibility = Visibility.Collapsed;
            return;
        }
        PillSync.Visibility = Visibility.Visible;
        // While hosting, the format gets the connected client count and the license limit, for
        // example 3 and 5; when sync is enabled but not running, a fixed stopped text is shown.
        TxtHeroSync.Text = ctl.IsRunning
            ? string.Format(LocalizationManager.T("Dash_Sync_HostFmt"),
                ctl.Host.Clients.Count, Core.Licensing.LicenseService.Instance.MaxSyncClients)
            : LocalizationManager.T("Dash_Sync_EnabledStopped");
    }

    /// <summary>Loads the club logo from AppData into the dashboard hero. Falls back to the
    /// pawn emoji if no logo is configured.</summary>
    public static void LoadLogoIntoEllipse(System.Windows.Shapes.Ellipse ellipse,
        System.Windows.Media.ImageBrush brush, System.Windows.UIElement pawnFallback)
    {
        // Static so any view can pass its own ellipse, brush and fallback element; a missing file
        // or any failure while loading shows the fallback and hides the ellipse.
        if (File.Exists(AppSettings.LogoAppDataPath))
        {
            try
            {
                using var stream = File.OpenRead(AppSettings.LogoAppDataPath);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = stream;
                // OnLoad decodes the whole stream during EndInit, so disposing the stream at the
                // end of the using block is safe and the file is not held open; Freeze then makes
                // the bitmap immutable.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                brush.ImageSource = bmp;
                double zoom = App.Settings.ClubLogoZoom;
                // The scale is centered at 0.5,0.5 in relative brush space, so a zoom of 1.5
                // enlarges the logo around its middle and the ellipse crops the edges.
                brush.RelativeTransform = new System.Windows.Media.ScaleTransform(zoom, zoom, 0.5, 0.5);
                ellipse.Visibility      = System.Windows.Visibility.Visible;
                pawnFallback.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            catch { /* Fall back to the pawn */ }
        }
        ellipse.Visibility      = System.Windows.Visibility.Collapsed;
        pawnFallback.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Re-reads the logo file and the zoom setting on every call.
    /// </summary>
    public void RefreshLogo() => LoadLogoIntoEllipse(DashLogoEllipse, DashLogoBrush, DashLogoPawn);

    private void LoadClubLogo() => RefreshLogo();

    private void ShowTournamentInfo(AppDbContext db, Tournament tournament)
    {
        PanelNoTournament.Visibility = Visibility.Collapsed;
        PanelTournamentInfo.Visibility = Visibility.Visible;

        TxtTournamentName.Text = tournament.Name;
        // Finished takes precedence over round 0 here, while TxtRoundSub below checks round 0
        // first; a finished tournament still at round 0 therefore shows two different states.
        TxtHeroEyebrow.Text = tournament.IsFinished
            ? LocalizationManager.T("Dash_Hero_Finished")
            : tournament.CurrentRound == 0
                ? LocalizationManager.T("Dash_Hero_NotStarted")
                : LocalizationManager.T("Dash_Hero_Active");

        var modeText = ModeLabel(tournament.Mode);
        var roundsText = string.Format(LocalizationManager.T("Dash_RoundsFmt"), tournament.TotalRounds);
        // Without a location the text is, for example, "Swiss, 7 rounds"; with one, the location
        // comes first, separated by a middle dot.
        TxtTournamentMeta.Text = string.IsNullOrWhiteSpace(tournament.Location)
            ? $"{modeText}, {roundsText}"
            : $"{tournament.Location} · {modeText}, {roundsText}";

        // Withdrawn players are excluded from every count on this page.
        var playerCount = db.TournamentPlayers
            .Count(tp => tp.TournamentId == tournament.Id && !tp.IsWithdrawn);
        TxtPlayerCount.Text = playerCount.ToString();
        TxtHeroPlayers.Text = string.Format(LocalizationManager.T("Dash_Hero_PlayersFmt"), playerCount);

        TxtCurrentRound.Text = $"{tournament.CurrentRound} / {tournament.TotalRounds}";
        TxtHeroRound.Text = string.Format(LocalizationManager.T("Dash_Hero_RoundFmt"), tournament.CurrentRound, tournament.TotalRounds);
        TxtRoundSub.Text = tournament.CurrentRound == 0
            ? LocalizationManager.T("Dash_Round_NotStarted")
            : tournament.IsFinished
                ? LocalizationManager.T("Dash_Round_Finished")
                : LocalizationManager.T("Dash_Round_Active");

        TxtMode.Text = modeText;
        TxtModeSub.Text = LocalizationManager.T("Dash_Mode_Sub");

        // Rapid and Blitz use literal labels, while Standard uses localized ones; any other value
        // falls back to the stored clock settings, or to a dash when TcSeconds is zero.
        var (tcText, tcSub) = tournament.TimeControl switch
        {
            TimeControl.Standard => (LocalizationManager.T("Dash_Tc_Classical"), LocalizationManager.T("Dash_Tc_ClassicalSub")),
            TimeControl.Rapid     => ("Rapid",     LocalizationManager.T("Dash_Tc_RapidSub")),
            TimeControl.Blitz     => ("Blitz",     LocalizationManager.T("Dash_Tc_BlitzSub")),
            _                     => tournament.TcSeconds > 0
                ? (TcShortNotation(tournament), FormatTcDetail(tournament))
                : ("–", LocalizationManager.T("Dash_Tc_Sub"))
        };
        TxtTimeControl.Text = tcText;
        TxtTimeControlSub.Text = tcSub;

        // Leader
        var leader = db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == tournament.Id && !tp.IsWithdrawn)
            .OrderByDescending(tp => tp.Points)
            .ThenByDescending(tp => tp.BuchholzCut1)
            .FirstOrDefault();
        // The leader is the top player by points, then by BuchholzCut1; further ties follow
        // database order. Before round 1 a dash is shown even if players exist.
        if (leader is not null && tournament.CurrentRound > 0)
        {
            TxtLeader.Text = leader.Player.FullName;
            // Points use one decimal place, so 3.5 shows as "3.5" and 4 as "4.0".
            TxtLeaderSub.Text = string.Format(LocalizationManager.T("Dash_Leader_PointsFmt"), leader.Points.ToString("0.0"));
        }
        else
        {
            TxtLeader.Text = "–";
            TxtLeaderSub.Text = LocalizationManager.T("Dash_Leader_None");
        }

        LoadPairings(db, tournament);
        LoadActivityLog(db, tournament);

        // Show rating button if tournament is finished and rated
        if (tournament.IsFinished && tournament.IsRated)
            PanelRating.Visibility = Visibility.Visible;
    }

    // ── Current round's pairings ─────────────────────────────────────
    private void LoadPairings(AppDbContext db, Tournament tournament)
    {
        // Round 0 means nothing has been drawn yet, so there are no pairings to show.
        if (tournament.CurrentRound == 0)
        {
            PanelPairings.Visibility = Visibility.Collapsed;
            return;
        }

        // Loads the round whose number equals CurrentRound, together with both sides' player
        // records for names and ratings.
        var round = db.Rounds
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp!.Player)
            .FirstOrDefault(r => r.TournamentId == tournament.Id && r.RoundNumber == tournament.CurrentRound);

        if (round is null)
        {
            PanelPairings.Visibility = Visibility.Collapsed;
            return;
        }

        // At most the first 24 boards by board number are shown. A missing white player shows the
        // bye label, and black shows it when IsBye is set, otherwise "?" for a missing name.
        var rows = round.Pairings.OrderBy(p => p.BoardNumber).Take(24).Select(p => new DashboardPairing(
            p.BoardNumber,
            p.WhitePlayer?.Player?.FullName ?? LocalizationManager.T("Dash_Bye"),
            RatingStr(p.WhitePlayer),
            p.IsBye ? LocalizationManager.T("Dash_Bye") : (p.BlackPlayer?.Player?.FullName ?? "?"),
            RatingStr(p.BlackPlayer),
            p.Result.ToDisplayString()
        )).ToList();

        PairingsItemsControl.ItemsSource = rows;
        TxtPairingsRoundLabel.Text = string.Format(LocalizationManager.T("Dash_Pairings_RoundFmt"), tournament.CurrentRound);
        PanelPairings.Visibility = Visibility.Visible;
    }

    private static string RatingStr(TournamentPlayer? tp)
    {
        if (tp is null) return "";
        // The rating stored at tournament start is preferred over the player's current DWZ. For
        // example, a null start rating and a DWZ of 1850 yield "DWZ 1850"; null or zero yields an
        // empty string.
        int? rating = tp.RatingAtStart ?? tp.Player?.DwzRating;
        return rating is > 0 ? $"DWZ {rating}" : "";
    }

    // ── Tournament settings summary ───────────────────────────────────────────

    private static string TcShortNotation(Tournament t)
    {
        // For example, 5400 seconds with increment 30 gives m=90, s=0 and "90+30", while 150
        // seconds with no increment gives "2:30".
        int m = t.TcSeconds / 60, s = t.TcSeconds % 60;
        string time = s == 0 ? m.ToString() : $"{m}:{s:00}";
        return t.TcIncrement > 0 ? $"{time}+{t.TcIncrement}" : time;
    }

    private static string FormatTcDetail(Tournament t)
    {
        // Uses the seconds format only when under a full minute. The second phase is reported in
        // whole minutes, so 1830 seconds shows as 30.
        int m = t.TcSeconds / 60, s = t.TcSeconds % 60;
        string result = s == 0 ? string.Format(LocalizationManager.T("Dash_Tc_MinFmt"), m)
                      : (m   == 0 ? string.Format(LocalizationManager.T("Dash_Tc_SecFmt"), s) : string.Format(LocalizationManager.T("Dash_Tc_MinSecFmt"), m, s));
        if (t.TcTwoPhase && t.TcTime2Secs > 0)
            result += string.Format(LocalizationManager.T("Dash_Tc_TwoPhFmt"), t.TcMoveLimit, t.TcTime2Secs / 60);
        if (t.TcIncrement > 0)
            result += string.Format(LocalizationManager.T("Dash_Tc_IncFmt"), t.TcIncrement);
        return result;
    }

    // ── Activity log ─────────────────────────────────────────────────
    private void LoadActivityLog(AppDbContext db, Tournament tournament)
    {
        var entries = BuildActivityLog(db, tournament);
        if (entries.Count == 0)
        {
            PanelActivity.Visibility = Visibility.Collapsed;
            return;
        }
        ActivityItemsControl.ItemsSource = entries;
        PanelActivity.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Entries are built in chronological order: created, then per round drawn, results and
    /// completed, then finished. The list is then reversed so the newest comes first.
    /// </summary>
    private static List<ActivityEntry> BuildActivityLog(AppDbContext db, Tournament tournament)
    {
        var entries = new List<ActivityEntry>();

        // This entry is always added, even before any round exists, so the log is never empty once
        // a tournament is shown.
        entries.Add(new ActivityEntry("🎯", LocalizationManager.T("Dash_Act_Created"), tournament.StartDate.ToString("dd.MM.yyyy")));

        var rounds = db.Rounds
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp!.Player)
            .Where(r => r.TournamentId == tournament.Id)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        foreach (var round in rounds)
        {
            // Rounds without a date show a short round label in the date column instead.
            var dateStr = round.Date.HasValue
                ? round.Date.Value.ToString("dd.MM.")
                : string.Format(LocalizationManager.T("Dash_Act_RoundShort"), round.RoundNumber);
            entries.Add(new ActivityEntry("🎲",
                string.Format(LocalizationManager.T("Dash_Act_RoundDrawn"), round.RoundNumber), dateStr));

            // Byes and games still in progress are skipped; players appear by last name, or "?"
            // when missing.
            foreach (var p in round.Pairings.OrderBy(p => p.BoardNumber).Where(p => !p.IsBye && p.Result != GameResult.Ongoing))
            {
                var wName = p.WhitePlayer?.Player?.LastName ?? "?";
                var bName = p.BlackPlayer?.Player?.LastName ?? "?";
                var resultStr = p.Result.ToDisplayString();
                // Forfeit wins share the icon of normal wins, and every other finished result gets
                // a plain dot.
                var icon = p.Result switch
                {
                    GameResult.WhiteWins or GameResult.WhiteWinsForfeit => "♔",
                    GameResult.BlackWins or GameResult.BlackWinsForfeit => "♚",
                    GameResult.Draw => "½",
                    _ => "·"
                };
                var text = string.Format(LocalizationManager.T("Dash_Act_ResultFmt"), wName, bName, resultStr);
                entries.Add(new ActivityEntry(icon, text, ""));
            }

            // Added after its results, so after the reversal it is listed above them.
            if (round.IsComplete)
                entries.Add(new ActivityEntry("✓",
                    string.Format(LocalizationManager.T("Dash_Act_RoundDone"), round.RoundNumber), dateStr));
        }

        if (tournament.IsFinished)
            entries.Add(new ActivityEntry("🏆",
                LocalizationManager.T("Dash_Act_Finished"),
                tournament.EndDate.HasValue ? tournament.EndDate.Value.ToString("dd.MM.yyyy") : ""));

        entries.Reverse();
        // The cap is applied after reversing, so with more than 30 entries the oldest ones,
        // including the creation entry, drop off.
        return entries.Take(30).ToList();
    }

    /// <summary>
    /// Modes without a localized label show their enum name.
    /// </summary>
    private static string ModeLabel(TournamentMode mode) => mode switch
    {
        TournamentMode.Swiss      => LocalizationManager.T("TSet_Mode_Swiss"),
        TournamentMode.RoundRobin => LocalizationManager.T("TSet_Mode_RoundRobin"),
        TournamentMode.Knockout   => LocalizationManager.T("TSet_Mode_Knockout"),
        _                         => mode.ToString()
    };

    // ── Navigation helpers ───────────────────────────────────────────
    private void BtnHeroSettings_Click(object sender, RoutedEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.NavigateToTournamentSettings();

    /// <summary>
    /// Like the other navigation handlers, this does nothing when the page is not hosted in a
    /// MainWindow.
    /// </summary>
    private void BtnImportTrf_Click(object sender, RoutedEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.ImportFromTrf();

    private void BtnHeroPlayers_Click(object sender, RoutedEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.NavigateToPlayers();

    private void QuickNav_Players(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.NavigateToPlayers();

    private void QuickNav_Pairings(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.NavigateToPairings();

    private void QuickNav_Standings(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.NavigateToStandings();

    private void BtnShowRating_Click(object sender, RoutedEventArgs e)
    {
        if (_db is null) return;
        try
        {
            // Re-queried on each click with the same unordered FirstOrDefault the constructor
            // uses.
            var tournament = _db.Tournaments.FirstOrDefault();
            if (tournament is null) return;

            var license = LicenseService.Instance;
            // DWZ calculation is always required, and FIDE-rated tournaments also need Elo. The
            // prompt asks for the Profi edition for Elo and the Verein edition otherwise.
            bool needsElo = tournament.RatingSystem == RatingSystem.Fide;
            if (!license.IsFeatureEnabled(Feature.DwzCalculation)
                || (needsElo && !license.IsFeatureEnabled(Feature.EloCalculation)))
            {
                LicenseUpgradePrompt.Show(
                    needsElo ? LocalizationManager.T("Dash_Lic_EloTitle") : LocalizationManager.T("Dash_Lic_DwzTitle"),
                    needsElo
                        ? LocalizationManager.T("Dash_Lic_EloBody")
                        : LocalizationManager.T("Dash_Lic_DwzBody"),
                    needsElo ? LicenseEdition.Profi : LicenseEdition.Verein);
                return;
            }

            // Same filter and ordering as the leader query, so the first player passed is the
            // displayed leader.
            var players = _db.TournamentPlayers
                .Include(tp => tp.Player)
                .Where(tp => tp.TournamentId == tournament.Id && !tp.IsWithdrawn)
                .OrderByDescending(tp => tp.Points)
                .ThenByDescending(tp => tp.BuchholzCut1)
                .ToList();

            // Only pairings are included here, not the player records of each pairing.
            var rounds = _db.Rounds
                .Include(r => r.Pairings)
                .Where(r => r.TournamentId == tournament.Id)
                .ToList();

            var results = RatingCalculationService.Calculate(tournament, players, rounds);
            // Shown modally and owned by the host window, so it stays on top of it until closed.
            var win = new RatingResultWindow(tournament, results) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            // Any failure in the queries, the calculation or the window is reported with its
            // message instead of propagating to the UI thread.
            AppDialog.Error(string.Format(LocalizationManager.T("Dash_Rating_Error"), ex.Message));
        }
    }
}
