using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;
using Pribeno.WPF.Services.Sync;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Pribeno.WPF.Views
{
    public partial class DashboardPage : UserControl
    {
        private readonly AppDbContext? _db;
        // Grabbed in Loaded and released in Unloaded.
        private SyncHostController? _syncCtl;

        public DashboardPage(AppDbContext db)
        {
            InitializeComponent();
            _db = db;

            if (db == null) return;

            Loaded += (_, _) => HookSyncStatus();
            Unloaded += (_, _) => UnhookSyncStatus();

            LoadClubLogo();

            var tournament = db.Tournaments.FirstOrDefault();
            if (tournament == null) return;

            ShowTournamentInfo(db, tournament);
            ConfigureStandingsTile(tournament);
        }

        /// <summary>
        /// The "Standings" Quick Nav tile does double duty depending on mode:
        /// for most modes it is simply the standings table, but a main KO
        /// bracket (<see cref="Tournament.KoRandomDraw"/> == false) shows the
        /// bracket instead. This only changes the tile's icon/title/subtitle;
        /// where its click goes is decided in <see cref="QuickNav_Standings"/>.
        /// No effect for non-KO modes.
        /// </summary>
        private void ConfigureStandingsTile(Tournament t)
        {
            if (t.Mode != TournamentMode.KnockOut) return;
            if (t.KoRandomDraw)
            {
                // A random-draw KO keeps its "Standings" tile and only gets
                // its own subtitle.
                TxtQuickStandingsSub.Text = LocalizationManager.T("Dash_Quick_KoTable_Sub");
                return;
            }
            TxtQuickStandingsIcon.Text  = "\U0001F3C6"; // 🏆
            TxtQuickStandingsTitle.Text = LocalizationManager.T("Side_Nav_Bracket");
            TxtQuickStandingsSub.Text   = LocalizationManager.T("Dash_Quick_Bracket_Sub");
        }

        private void HookSyncStatus()
        {
            UnhookSyncStatus();
            _syncCtl = (Window.GetWindow(this) as MainWindow)?.SyncController;
            if (_syncCtl != null)
            {
                _syncCtl.RunningChanged += OnSyncStatusChanged;
                _syncCtl.ClientsChanged += OnSyncStatusChanged;
            }
            UpdateSyncPill();
        }

        private void UnhookSyncStatus()
        {
            if (_syncCtl == null) return;
            _syncCtl.RunningChanged -= OnSyncStatusChanged;
            _syncCtl.ClientsChanged -= OnSyncStatusChanged;
            _syncCtl = null;
        }

        // Marshal onto the UI thread.
        private void OnSyncStatusChanged(object? sender, System.EventArgs e)
            => Dispatcher.Invoke(UpdateSyncPill);

        private void UpdateSyncPill()
        {
            var ctl = _syncCtl;
            if (ctl == null || !ctl.Session.Enabled)
            {
                PillSync.Visibility = Visibility.Collapsed;
                return;
            }

            PillSync.Visibility = Visibility.Visible;
            TxtHeroSync.Text = ctl.IsRunning
                ? string.Format(LocalizationManager.T("Dash_Sync_HostFmt"),
                    ctl.Host.Clients.Count,
                    LicenseService.Instance.MaxSyncClients)
                : LocalizationManager.T("Dash_Sync_EnabledStopped");
        }

        // ── Logo helpers ──────────────────────────────────────────────────────────

        /// <summary>Loads the club logo into the ellipse's brush, zoomed around its center by the
        /// configured factor; shows the pawn fallback when there is no readable logo.</summary>
        public static void LoadLogoIntoEllipse(
            System.Windows.Shapes.Ellipse ellipse,
            ImageBrush brush,
            UIElement pawnFallback)
        {
            if (File.Exists(AppSettings.LogoAppDataPath))
            {
                try
                {
                    BitmapImage bmp;
                    using (var stream = File.OpenRead(AppSettings.LogoAppDataPath))
                    {
                        bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.StreamSource = stream;
                        bmp.CacheOption  = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                    }
                    brush.ImageSource = bmp;
                    double zoom = App.Settings.ClubLogoZoom;
                    brush.RelativeTransform = new ScaleTransform(zoom, zoom, 0.5, 0.5);
                    ellipse.Visibility      = Visibility.Visible;
                    pawnFallback.Visibility = Visibility.Collapsed;
                    return;
                }
                catch { /* fall through to default */ }
            }
            ellipse.Visibility      = Visibility.Collapsed;
            pawnFallback.Visibility = Visibility.Visible;
        }

        /// <summary>Reloads the club logo without rebuilding the page.</summary>
        public void RefreshLogo() => LoadLogoIntoEllipse(DashLogoEllipse, DashLogoBrush, DashLogoPawn);

        private void LoadClubLogo() => RefreshLogo();

        // ── Tournament info ───────────────────────────────────────────────────────

        private void ShowTournamentInfo(AppDbContext db, Tournament tournament)
        {
            PanelNoTournament.Visibility   = Visibility.Collapsed;
            PanelTournamentInfo.Visibility = Visibility.Visible;

            TxtTournamentName.Text = tournament.Name;
            TxtHeroEyebrow.Text = tournament.IsFinished
                ? LocalizationManager.T("Dash_Hero_Finished")
                : tournament.CurrentRound == 0
                    ? LocalizationManager.T("Dash_Hero_NotStarted")
                    : LocalizationManager.T("Dash_Hero_Active");

            var modeLabel  = ModeLabel(tournament.Mode);
            var roundsText = string.Format(LocalizationManager.T("Dash_RoundsFmt"), tournament.TotalRounds);
            TxtTournamentMeta.Text = string.IsNullOrWhiteSpace(tournament.Location)
                ? $"{modeLabel}, {roundsText}"
                : $"{tournament.Location} · {modeLabel}, {roundsText}";

            var playerCount = db.TournamentPlayers
                .Count(tp => tp.TournamentId == tournament.Id && !tp.IsWithdrawn);
            TxtPlayerCount.Text       = playerCount.ToString();
            TxtHeroPlayers.Text       = string.Format(LocalizationManager.T("Dash_Hero_PlayersFmt"), playerCount);
            TxtCurrentRound.Text      = $"{tournament.CurrentRound} / {tournament.TotalRounds}";
            TxtHeroRound.Text         = string.Format(LocalizationManager.T("Dash_Hero_RoundFmt"), tournament.CurrentRound, tournament.TotalRounds);
            TxtRoundSub.Text          = tournament.CurrentRound == 0
                ? LocalizationManager.T("Dash_Round_NotStarted")
                : tournament.IsFinished ? LocalizationManager.T("Dash_Round_Finished") : LocalizationManager.T("Dash_Round_Active");

            TxtMode.Text    = modeLabel;
            TxtModeSub.Text = LocalizationManager.T("Dash_Mode_Sub");

            var tcLabel = tournament.TimeControl switch
            {
                TimeControl.Bullet    => "Bullet",
                TimeControl.Blitz     => "Blitz",
                TimeControl.Rapid     => "Rapid",
                TimeControl.Classical => LocalizationManager.T("Dash_Tc_Classical"),
                _                     => tournament.TcSeconds > 0 ? TcShortNotation(tournament) : "–",
            };
            var tcDetail = tournament.TcSeconds > 0
                ? FormatTcDetail(tournament)
                : tournament.TimeControl switch
                {
                    TimeControl.Blitz => LocalizationManager.T("Dash_Tc_BlitzSub"),
                    TimeControl.Rapid => LocalizationManager.T("Dash_Tc_RapidSub"),
                    TimeControl.Classical => LocalizationManager.T("Dash_Tc_ClassicalSub"),
                    _ => LocalizationManager.T("Dash_Tc_Sub"),
                };
            TxtTimeControl.Text    = tcLabel;
            TxtTimeControlSub.Text = tcDetail;

            var leader = db.TournamentPlayers
                .Include(tp => tp.Player)
                .Where(tp => tp.TournamentId == tournament.Id && !tp.IsWithdrawn)
                .OrderByDescending(tp => tp.Points)
                .ThenByDescending(tp => tp.BuchholzCut1)
                .FirstOrDefault();

            if (leader != null && tournament.CurrentRound > 0)
            {
                TxtLeader.Text    = leader.Player.FullName;
                TxtLeaderSub.Text = string.Format(LocalizationManager.T("Dash_Leader_PointsFmt"), leader.Points.ToString("0.0"));
            }
            else
            {
                TxtLeader.Text    = "–";
                TxtLeaderSub.Text = LocalizationManager.T("Dash_Leader_None");
            }

            LoadPairings(db, tournament);
            LoadActivityLog(db, tournament);

            if (tournament.IsFinished && tournament.IsRated)
                PanelRating.Visibility = Visibility.Visible;
        }

        // ── Pairings ──────────────────────────────────────────────────────────────

        private void LoadPairings(AppDbContext db, Tournament tournament)
        {
            if (tournament.CurrentRound == 0)
            {
                PanelPairings.Visibility = Visibility.Collapsed;
                return;
            }

            var round = db.Rounds
                .Include(r => r.Pairings)
                    .ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player)
                .Include(r => r.Pairings)
                    .ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp!.Player)
                .FirstOrDefault(r => r.TournamentId == tournament.Id && r.RoundNumber == tournament.CurrentRound);

            if (round == null)
            {
                PanelPairings.Visibility = Visibility.Collapsed;
                return;
            }

            var list = round.Pairings
                .OrderBy(p => p.BoardNumber)
                .Take(24)
                .Select(p => new DashboardPairing(
                    BoardNumber: p.BoardNumber,
                    WhiteName:   p.WhitePlayer?.Player?.FullName ?? LocalizationManager.T("Dash_Bye"),
                    WhiteRating: RatingStr(p.WhitePlayer),
                    BlackName:   p.IsBye ? LocalizationManager.T("Dash_Bye") : p.BlackPlayer?.Player?.FullName ?? "?",
                    BlackRating: RatingStr(p.BlackPlayer),
                    ResultStr:   p.Result.ToDisplayString()
                ))
                .ToList();

            PairingsItemsControl.ItemsSource = list;
            TxtPairingsRoundLabel.Text = string.Format(LocalizationManager.T("Dash_Pairings_RoundFmt"), tournament.CurrentRound);
            PanelPairings.Visibility = Visibility.Visible;
        }

        private static string RatingStr(TournamentPlayer? tp)
        {
            if (tp == null) return "";
            int? r = tp.RatingAtStart ?? tp.Player?.DwzRating;
            return r is > 0 ? $"DWZ {r}" : "";
        }

        // ── Activity log ──────────────────────────────────────────────────────────

        private void LoadActivityLog(AppDbContext db, Tournament tournament)
        {
            var entries = BuildActivityLog(db, tournament);
            if (entries.Count == 0) { PanelActivity.Visibility = Visibility.Collapsed; return; }
            ActivityItemsControl.ItemsSource = entries;
            PanelActivity.Visibility = Visibility.Visible;
        }

        private static List<ActivityEntry> BuildActivityLog(AppDbContext db, Tournament tournament)
        {
            var entries = new List<ActivityEntry>();
            entries.Add(new ActivityEntry("\U0001F3AF", LocalizationManager.T("Dash_Act_Created"), tournament.StartDate.ToString("dd.MM.yyyy")));

            var rounds = db.Rounds
                .Include(r => r.Pairings)
                    .ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player)
                .Include(r => r.Pairings)
                    .ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp!.Player)
                .Where(r => r.TournamentId == tournament.Id)
                .OrderBy(r => r.RoundNumber)
                .ToList();

            foreach (var round in rounds)
            {
                var date = round.Date.HasValue ? round.Date.Value.ToString("dd.MM.") : string.Format(LocalizationManager.T("Dash_Act_RoundShort"), round.RoundNumber);
                entries.Add(new ActivityEntry("\U0001F3B2", string.Format(LocalizationManager.T("Dash_Act_RoundDrawn"), round.RoundNumber), date));

                foreach (var pairing in round.Pairings.OrderBy(p => p.BoardNumber).Where(p => !p.IsBye && p.Result != GameResult.NotPlayed))
                {
                    var white = pairing.WhitePlayer?.Player?.LastName ?? "?";
                    var black = pairing.BlackPlayer?.Player?.LastName ?? "?";
                    var res   = pairing.Result.ToDisplayString();
                    var icon = pairing.Result switch
                    {
                        GameResult.WhiteWins or GameResult.WhiteWinsForfeit => "\u2654",
                        GameResult.BlackWins or GameResult.BlackWinsForfeit => "\u265A",
                        GameResult.Draw      => "½",
                        _                    => "·",
                    };
                    entries.Add(new ActivityEntry(icon, string.Format(LocalizationManager.T("Dash_Act_ResultFmt"), white, black, res), ""));
                }

                if (round.IsComplete)
                    entries.Add(new ActivityEntry("✓", string.Format(LocalizationManager.T("Dash_Act_RoundDone"), round.RoundNumber), date));
            }

            if (tournament.IsFinished)
                entries.Add(new ActivityEntry("\U0001F3C6", LocalizationManager.T("Dash_Act_Finished"),
                    tournament.EndDate.HasValue ? tournament.EndDate.Value.ToString("dd.MM.yyyy") : ""));

            entries.Reverse();
            return entries.Take(30).ToList();
        }

        // ── Helpers ───────────────────────────────────────────────────────────────

        private static string ModeLabel(TournamentMode mode) => mode switch
        {
            TournamentMode.Swiss      => LocalizationManager.T("TSet_Mode_Swiss"),
            TournamentMode.RoundRobin => LocalizationManager.T("TSet_Mode_RoundRobin"),
            TournamentMode.KnockOut   => LocalizationManager.T("TSet_Mode_Knockout"),
            _                         => mode.ToString(),
        };

        // ── Quick Actions + Navigation ────────────────────────────────────────────

        private void BtnHeroSettings_Click(object sender, RoutedEventArgs e)
            => (Window.GetWindow(this) as MainWindow)?.NavigateToTournamentSettings();

        private void BtnImportTrf_Click(object sender, RoutedEventArgs e)
            => (Window.GetWindow(this) as MainWindow)?.ImportFromTrf();

        private void BtnHeroPlayers_Click(object sender, RoutedEventArgs e)
            => (Window.GetWindow(this) as MainWindow)?.NavigateToPlayers();

        private void QuickNav_Players(object sender, MouseButtonEventArgs e)
            => (Window.GetWindow(this) as MainWindow)?.NavigateToPlayers();

        private void QuickNav_Pairings(object sender, MouseButtonEventArgs e)
            => (Window.GetWindow(this) as MainWindow)?.NavigateToPairings();

        private void QuickNav_Standings(object sender, MouseButtonEventArgs e)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            var tournament = _db?.Tournaments.FirstOrDefault();
            if (tournament?.Mode == TournamentMode.KnockOut && !tournament.KoRandomDraw)
            {
                // Main KO: the Standings tile navigates to the round-by-round
                // bracket overview instead (see ConfigureStandingsTile).
                // Round 0: nothing has been drawn yet, so jump to the
                // Pairings tab — it's the natural "generate round 1" entry
                // point — rather than a bracket view that has nothing to show.
                if (tournament.CurrentRound > 0) mainWindow?.NavigateToBracket();
                else mainWindow?.NavigateToPairings();
            }
            else
            {
                mainWindow?.NavigateToStandings();
            }
        }

        // ── Rating access (licence-gated) ─────────────────────────────────────────

        private void BtnShowRating_Click(object sender, RoutedEventArgs e)
        {
            if (_db == null) return;
            try
            {
                var tournament = _db.Tournaments.FirstOrDefault();
                if (tournament == null) return;

                var lic    = LicenseService.Instance;
                bool isElo = tournament.RatingSystem == RatingSystem.Elo;
                if (!lic.IsFeatureEnabled(Feature.RatingCalculation) || (isElo && !lic.IsFeatureEnabled(Feature.EloRating)))
                {
                    LicenseUpgradePrompt.Show(
                        isElo ? LocalizationManager.T("Dash_Lic_EloTitle") : LocalizationManager.T("Dash_Lic_DwzTitle"),
                        isElo ? LocalizationManager.T("Dash_Lic_EloBody") : LocalizationManager.T("Dash_Lic_DwzBody"),
                        minEdition: isElo ? LicenseEdition.USCF : LicenseEdition.FIDE);
                    return;
                }

                var players = _db.TournamentPlayers.Include(tp => tp.Player)
                    .Where(tp => tp.TournamentId == tournament.Id && !tp.IsWithdrawn)
                    .OrderByDescending(tp => tp.Points).ThenByDescending(tp => tp.BuchholzCut1)
                    .ToList();

                var rounds = _db.Rounds.Include(r => r.Pairings)
                    .Where(r => r.TournamentId == tournament.Id).ToList();

                var results = Pribeno.Core.Services.RatingCalculationService.Calculate(tournament, players, rounds);
                var win = new RatingResultWindow(tournament, results) { Owner = Window.GetWindow(this) };
                win.ShowDialog();
            }
            catch (System.Exception ex)
            {
                AppDialog.Error(string.Format(LocalizationManager.T("Dash_Rating_Error"), ex.Message), null);
            }
        }
    }
}
