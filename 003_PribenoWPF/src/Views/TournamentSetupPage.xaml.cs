using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using System.Windows;
using System.Windows.Controls;
using Pribeno.WPF.Services;
using Pribeno.WPF.Localization;
using System.Windows.Input;
using System.Windows.Media;

namespace Pribeno.WPF.Views
{
    public partial class TournamentSetupPage : UserControl
    {
        private readonly Data.AppDbContext _db;
        private int _currentStep = 1;
        private int _maxVisitedStep = 1;
        private int _rounds = 7;
        private int _modeIndex;
        private bool _isTeamMode;

        private static readonly (string Key, int Tag)[] _tbItems =
        {
            ("TSet_Tb_BuchholzCut1", 1), ("TSet_Tb_BuchholzFull", 0), ("TSet_Tb_MedianBuchholz", 10), ("TSet_Tb_DoubleBuchholz", 11),
            ("TSet_Tb_SonnebornBerger", 3), ("TSet_Tb_DirectEncounter", 4), ("TSet_Tb_Koya", 12), ("TSet_Tb_Wins", 5), ("TSet_Tb_None", -1)
        };

        public TournamentSetupPage(Data.AppDbContext db)
        {
            InitializeComponent();
            _db = db;
            DpStart.SelectedDate = DateTime.Today;
            DpEnd.SelectedDate = DateTime.Today;
            TxtArbiter.Text = App.Settings.Defaults.DefaultArbiter;
            TxtOrganizer.Text = App.Settings.Defaults.DefaultOrganizer;
            TxtLocation.Text = App.Settings.Defaults.DefaultVenue;

            PopulateTiebreakerCombos();

            SelectTimeControl(TimeControl.Standard, "Standard");

            UpdateSetupModeTiles();
            UpdatePlayModeTiles();
            RbPairingDutch.IsChecked = App.Settings.Defaults.DefaultPairingMethod == 0;
            RbPairingSerpentine.IsChecked = App.Settings.Defaults.DefaultPairingMethod == 2;
            RbPairingRandom.IsChecked = App.Settings.Defaults.DefaultPairingMethod == 1;
            RbPairingManual.IsChecked = App.Settings.Defaults.DefaultPairingMethod == 3;
            if (RbPairingDutch.IsChecked != true && RbPairingSerpentine.IsChecked != true
                && RbPairingRandom.IsChecked != true && RbPairingManual.IsChecked != true)
                RbPairingDutch.IsChecked = true;

            UpdateStepUi();
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateCurrentStep()) return;

            if (_currentStep < 3)
            {
                _currentStep++;
                _maxVisitedStep = Math.Max(_maxVisitedStep, _currentStep);
                UpdateStepUi();
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            if (_currentStep > 1)
            {
                _currentStep--;
                UpdateStepUi();
            }
        }

        private void RailStep_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border) return;
            if (!int.TryParse(border.Tag?.ToString(), out int step)) return;
            if (step == _currentStep) return;

            // Schritte, die man noch nie erreicht hat, bleiben gesperrt.
            if (step > _maxVisitedStep) return;

            // Nach vorne springt man nur, wenn der aktuelle Schritt gültig ist.
            if (step > _currentStep && !ValidateCurrentStep()) return;

            _currentStep = step;
            UpdateStepUi();
        }

        private bool ValidateCurrentStep()
        {
            if (_currentStep == 1 && string.IsNullOrWhiteSpace(TxtName.Text))
            {
                AppDialog.Warn(LocalizationManager.T("TSet_Warn_NameRequired"), LocalizationManager.T("TSet_Warn_NameRequiredTitle"));
                return false;
            }
            return true;
        }

        private void UpdateStepUi()
        {
            Step1.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            Step2.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
            Step3.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;

            BtnBack.Visibility = _currentStep > 1 ? Visibility.Visible : Visibility.Collapsed;
            BtnNext.Visibility = _currentStep < 3 ? Visibility.Visible : Visibility.Collapsed;
            BtnCreate.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;

            UpdateRailStep(RailStep1, RailDot1, RailDotText1, RailTitle1, 1);
            UpdateRailStep(RailStep2, RailDot2, RailDotText2, RailTitle2, 2);
            UpdateRailStep(RailStep3, RailDot3, RailDotText3, RailTitle3, 3);

            string subtitle = _currentStep switch
            {
                1 => LocalizationManager.T("TSetup_Subtitle1"),
                2 => LocalizationManager.T("TSetup_Subtitle2"),
                _ => LocalizationManager.T("TSetup_Subtitle3"),
            };
            if (Window.GetWindow(this) is MainWindow main)
                main.SetPageHeader(LocalizationManager.T("TSetup_PageTitle"), subtitle);
        }

        private void UpdateRailStep(Border item, Border dot, TextBlock dotText, TextBlock title, int step)
        {
            bool isCurrent = step == _currentStep;
            bool isDone = step < _currentStep;
            bool isClickable = step <= _maxVisitedStep && !isCurrent;

            dot.Background = (isCurrent || isDone)
                ? (Brush)FindResource("SfAccentBrush")
                : (Brush)FindResource("SfBorderBrush");
            dotText.Text = isDone ? "✓" : step.ToString();
            dotText.Foreground = (isCurrent || isDone)
                ? (Brush)FindResource("SfBgBrush")
                : (Brush)FindResource("SfTextMutedBrush");
            title.FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal;
            title.Foreground = isCurrent
                ? (Brush)FindResource("SfAccentBrush")
                : isDone ? (Brush)FindResource("SfTextBrush")
                         : (Brush)FindResource("SfTextMutedBrush");

            item.Cursor = isClickable ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            bool isTeam = _isTeamMode;
            bool isKnockout = _modeIndex == 2;
            TournamentMode mode = _modeIndex switch
            {
                1 => TournamentMode.RoundRobin,
                2 => TournamentMode.Knockout,
                _ => TournamentMode.Swiss
            };
            RatingSystem ratingSystem = CmbRating.SelectedIndex switch
            {
                1 => RatingSystem.Fide,
                2 => RatingSystem.Dwz,
                _ => RatingSystem.KicheLive
            };

            bool isDoubleRR = mode == TournamentMode.RoundRobin && ChkDoubleRR.IsChecked == true;

            int teamBoardCount = (int)(NumTeamBoards.Value ?? App.Settings.Defaults.TeamBoardCount);
            TeamColorScheme teamColor = TeamColorScheme.Alternate;
            if (CmbTeamColor.SelectedItem is ComboBoxItem colorItem && Enum.TryParse<TeamColorScheme>(colorItem.Tag?.ToString(), out var parsedColor))
                teamColor = parsedColor;
            TeamKoTieBreakMode teamKoTb = TeamKoTieBreakMode.AddBoardPoints;
            if (CmbTeamKoTieBreak.SelectedItem is ComboBoxItem koTbItem && Enum.TryParse<TeamKoTieBreakMode>(koTbItem.Tag?.ToString(), out var parsedKoTb))
                teamKoTb = parsedKoTb;
            TeamTiebreaker teamTb1 = TeamTiebreaker.GamePoints, teamTb2 = TeamTiebreaker.BoardPoints;
            if (CmbTeamTb1.SelectedItem is ComboBoxItem t1Item && Enum.TryParse<TeamTiebreaker>(t1Item.Tag?.ToString(), out var p1)) teamTb1 = p1;
            if (CmbTeamTb2.SelectedItem is ComboBoxItem t2Item && Enum.TryParse<TeamTiebreaker>(t2Item.Tag?.ToString(), out var p2)) teamTb2 = p2;

            var lic = LicenseService.Instance;
            if (isTeam && !lic.IsFeatureEnabled(Feature.Teams))
            {
                LicenseUpgradePrompt.Show(
                    LocalizationManager.T("TSetup_Lic_TeamTitle"),
                    LocalizationManager.T("TSetup_Lic_TeamBody"),
                    LicenseEdition.Trainer);
                return;
            }

            if (mode == TournamentMode.Knockout && !lic.IsFeatureEnabled(Feature.KnockoutBracket))
            {
                LicenseUpgradePrompt.Show(
                    LocalizationManager.T("TSet_Lic_KnockoutTitle"),
                    LocalizationManager.T("TSet_Lic_KnockoutBody"),
                    LicenseEdition.Club);
                return;
            }

            if (isDoubleRR && !lic.IsFeatureEnabled(Feature.DoubleRoundRobin))
            {
                LicenseUpgradePrompt.Show(
                    LocalizationManager.T("TSet_Lic_DoubleRrTitle"),
                    LocalizationManager.T("TSet_Lic_DoubleRrBody"),
                    LicenseEdition.Club);
                return;
            }

            int bracketSize = 0;
            int totalRounds;
            if (mode == TournamentMode.Knockout)
            {
                // Das K.O.-Feld bestimmt die Rundenzahl.
                bracketSize = GetSelectedBracketSize();
                totalRounds = (int)Math.Log2(Math.Max(bracketSize, 2));
            }
            else if (mode == TournamentMode.RoundRobin)
            {
                // Die Rundenzahl ergibt sich aus der Teilnehmerzahl.
                totalRounds = 0;
            }
            else
            {
                totalRounds = _rounds;
            }

            PairingMethod pairingMethod = RbPairingSerpentine.IsChecked == true ? PairingMethod.Serpentine
                : RbPairingRandom.IsChecked == true ? PairingMethod.Random
                : RbPairingManual.IsChecked == true ? PairingMethod.Manual
                : PairingMethod.Dutch;

            RrPairingSystem rrSystem = mode != TournamentMode.RoundRobin || isTeam ? RrPairingSystem.BergerTable
                : RbSetupRrSlideRev.IsChecked == true ? RrPairingSystem.SlideReverse
                : RbSetupRrSlide.IsChecked == true ? RrPairingSystem.SlideFarm
                : RrPairingSystem.BergerTable;

            ScoreSystem scoreSystem = (!isKnockout && RbScoreFootball.IsChecked == true) ? ScoreSystem.Football : ScoreSystem.Standard;
            double byeValue = (!isKnockout && RbByeDraw.IsChecked == true) ? 0.5 : 1.0;
            FirstRoundColorRule firstColor = RbColorWhite.IsChecked == true ? FirstRoundColorRule.WhiteFirst
                : RbColorBlack.IsChecked == true ? FirstRoundColorRule.BlackFirst
                : FirstRoundColorRule.Random;

            var selectedTbs = isKnockout
                ? new List<TiebreakerType>()
                : new[] { GetTb(CmbTb1), GetTb(CmbTb2), GetTb(CmbTb3) }
                    .Where(i => i >= 0).Select(i => (TiebreakerType)i).ToList();
            if (!isKnockout && selectedTbs.Count == 0)
                selectedTbs = new List<TiebreakerType>
                    { TiebreakerType.BuchholzCut1, TiebreakerType.BuchholzFull, TiebreakerType.SonnebornBerger, TiebreakerType.DirectEncounter };

            int.TryParse(TxtHours.Text, out int hSeconds);
            int.TryParse(TxtMinutes.Text, out int mSeconds);
            int.TryParse(TxtSeconds.Text, out int sSeconds);
            int.TryParse(TxtIncrement.Text, out int inc);
            int timeCtrlSec = hSeconds * 3600 + mSeconds * 60 + sSeconds;
            bool twoPhase = ChkTwoPhase.IsChecked == true;
            int moveLimit = (int)(NumMoveLimit.Value ?? 40);
            int.TryParse(TxtHours2.Text, out int hSeconds2);
            int.TryParse(TxtMinutes2.Text, out int mSeconds2);
            int.TryParse(TxtSeconds2.Text, out int sSeconds2);
            int.TryParse(TxtIncrement2.Text, out int inc2);
            int time2Sec = hSeconds2 * 3600 + mSeconds2 * 60 + sSeconds2;

            var tournament = new Tournament
            {
                Name = TxtName.Text.Trim(),
                Location = TxtLocation.Text.Trim(),
                Arbiter = TxtArbiter.Text.Trim(),
                Organizer = TxtOrganizer.Text.Trim(),
                StartDate = DpStart.SelectedDate ?? DateTime.Today,
                EndDate = DpEnd.SelectedDate,
                Mode = mode,
                RatingSystem = ratingSystem,
                IsRated = ChkIsRated.IsChecked == true,
                TotalRounds = totalRounds,
                BracketSize = bracketSize,
                IsDoubleRoundRobin = isDoubleRR,
                RrPairingSystem = rrSystem,
                IsTeamTournament = isTeam,
                TeamBoardCount = isTeam ? teamBoardCount : 4,
                TeamIsRoundRobin = isTeam && mode == TournamentMode.RoundRobin,
                TeamScoringMode = isTeam ? TeamScoringMode.BoardPoints : TeamScoringMode.BoardPoints,
                TeamColorScheme = isTeam ? teamColor : TeamColorScheme.Alternate,
                TeamKoTieBreakMode = isTeam ? teamKoTb : TeamKoTieBreakMode.AddBoardPoints,
                TeamTiebreaker1 = isTeam ? teamTb1 : TeamTiebreaker.GamePoints,
                TeamTiebreaker2 = isTeam ? teamTb2 : TeamTiebreaker.BoardPoints,
                TimeControl = _selectedTimeControl,
                TcSeconds = timeCtrlSec,
                TcIncrement = inc,
                TcTwoPhase = twoPhase,
                TcMoveLimit = moveLimit,
                TcTime2Secs = time2Sec,
                TcIncrement2 = inc2,
                ThirdPlaceMatch = isKnockout ? ChkThirdPlaceMatch.IsChecked == true : false,
                KoRandomDraw = isKnockout ? RbKoModeRandomDraw.IsChecked == true : false,
                ClubProtection = mode != TournamentMode.RoundRobin && ChkClubProtection.IsChecked == true,
                ClubProtectionRounds = (int)(NumClubProtectionRounds.Value ?? 3),
                ScoreSystem = scoreSystem,
                ByeValue = byeValue,
                FirstRoundColor = firstColor,
                PairingMethod = pairingMethod,
                Tiebreakers = selectedTbs,
            };

            _db.Tournaments.Add(tournament);
            _db.SaveChanges();

            if (Window.GetWindow(this) is MainWindow mw)
                mw.OpenCreatedTournament();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mw)
                mw.GoBackFeaturePage();
        }

        // --- Spielform (Einzel/Team) ---
        private void PlayModeTile_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border) return;
            _isTeamMode = border.Tag?.ToString() == "team";
            UpdatePlayModeTiles();
            if (CardTeamSettings == null) return;
            CardTeamSettings.Visibility = _isTeamMode ? Visibility.Visible : Visibility.Collapsed;
            if (_isTeamMode) NumTeamBoards.Value = App.Settings.Defaults.TeamBoardCount;
            UpdateTeamKoOptionsVisibility();
            UpdateStep3Visibility();  // Standardbewertung / Tie-Breaks sind im Team-Modus anders
        }

        private void UpdatePlayModeTiles()
        {
            var accent = TryFindResource("SfAccentBrush") as Brush ?? Brushes.Goldenrod;
            var border = TryFindResource("SfBorderBrush") as Brush ?? Brushes.Gray;

            TilePlaySingle.BorderBrush = _isTeamMode ? border : accent;
            TilePlayTeam.BorderBrush = _isTeamMode ? accent : border;
        }

        private void UpdateTeamKoOptionsVisibility()
        {
            if (PanelTeamKoOptions == null) return;
            bool isKo = _modeIndex == 2;
            PanelTeamKoOptions.Visibility = (_isTeamMode && isKo) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetupModeTile_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border) return;
            _modeIndex = border.Tag?.ToString() switch
            {
                "rr" => 1,
                "ko" => 2,
                _ => 0
            };
            UpdateSetupModeTiles();
            ApplyModeSelection();
        }

        private void UpdateSetupModeTiles()
        {
            var accent = TryFindResource("SfAccentBrush") as Brush ?? Brushes.Goldenrod;
            var border = TryFindResource("SfBorderBrush") as Brush ?? Brushes.Gray;

            SetupTileSwiss.BorderBrush = _modeIndex == 0 ? accent : border;
            SetupTileRR.BorderBrush = _modeIndex == 1 ? accent : border;
            SetupTileKO.BorderBrush = _modeIndex == 2 ? accent : border;
        }

        private void ApplyModeSelection()
        {
            if (PanelRROptions == null) return;
            bool isRR = _modeIndex == 1;
            bool isKO = _modeIndex == 2;

            UpdateTeamKoOptionsVisibility();  // Team-K.O.-Optionen

            PanelRROptions.Visibility = isRR ? Visibility.Visible : Visibility.Collapsed;
            PanelSwissPairing.Visibility = (isRR || isKO) ? Visibility.Collapsed : Visibility.Visible;

            if (!isRR)
                ChkDoubleRR.IsChecked = false;

            // Bei Rundenturnier wird die Rundenzahl nicht gebraucht.
            PanelRoundsColumn.Visibility = isRR ? Visibility.Collapsed : Visibility.Visible;
            if (!isRR)
            {
                PanelRoundsStepper.Visibility = isKO ? Visibility.Collapsed : Visibility.Visible;
                CmbKoBracket.Visibility = isKO ? Visibility.Visible : Visibility.Collapsed;
                PnlKoMode.Visibility = isKO ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateStep3Visibility();

            if (PanelClubProtection != null)
                PanelClubProtection.Visibility = isRR ? Visibility.Collapsed : Visibility.Visible;

            UpdateRRHint();
        }

        private void UpdateStep3Visibility()
        {
            if (PanelKoOptions == null) return;
            bool isTeam = _isTeamMode;
            bool isKO = _modeIndex == 2;

            // K.o.-Optionen
            PanelKoOptions.Visibility = isKO ? Visibility.Visible : Visibility.Collapsed;

            // Bewertung/Tie-Breaks: im Team-Modus bewertet das Teams-Paket
            // (Brettpunkte), im K.o. spielt sie keine Rolle.
            if (PnlRrSystem != null)
                PnlRrSystem.Visibility = isTeam ? Visibility.Collapsed : Visibility.Visible;
            bool simpleScoring = (isKO || isTeam);
            PanelStandardScoring.Visibility = simpleScoring ? Visibility.Collapsed : Visibility.Visible;
            PanelTiebreakers.Visibility = simpleScoring ? Visibility.Collapsed : Visibility.Visible;

            if (PanelColorStart != null)
                PanelColorStart.Visibility = isTeam ? Visibility.Collapsed : Visibility.Visible;

            if (PanelTeamTiebreakers != null)
                PanelTeamTiebreakers.Visibility = isTeam ? Visibility.Visible : Visibility.Collapsed;
        }

        private int GetSelectedBracketSize()
        {
            if (CmbKoBracket.SelectedItem is ComboBoxItem item
                && int.TryParse(item.Tag?.ToString(), out int size))
                return size;
            return 8;
        }

        // --- Runden-Eingabe (Spinner) ---
        private void BtnRoundsMinus_Click(object sender, RoutedEventArgs e) => SetRounds(_rounds - 1);
        private void BtnRoundsPlus_Click(object sender, RoutedEventArgs e) => SetRounds(_rounds + 1);

        private void SetRounds(int value)
        {
            _rounds = Math.Clamp(value, 1, 60);
            TxtRoundsValue.Text = _rounds.ToString();
        }

        // --- Hinweistext bei Rundenturnier ---
        private void ChkDoubleRR_Changed(object sender, RoutedEventArgs e) => UpdateRRHint();

        private void UpdateRRHint()
        {
            if (TxtRRHint == null) return;
            bool isDouble = ChkDoubleRR.IsChecked == true;
            TxtRRHint.Text = isDouble
                ? LocalizationManager.T("TSetup_RRHint_Double")
                : LocalizationManager.T("TSetup_RRHint_Single");
        }

        // --- Bedenkzeiten-Presets ---
        private TimeControl _selectedTimeControl = TimeControl.Standard;
        private bool _updatingSpinners;

        private void TimeControl_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border) return;
            string tag = border.Tag?.ToString();

            _selectedTimeControl = tag switch
            {
                "Bullet"   => TimeControl.Bullet,
                "Blitz"    => TimeControl.Blitz,
                "Rapid"    => TimeControl.Rapid,
                _          => TimeControl.Standard
            };

            SelectTimeControl(_selectedTimeControl, tag);
        }

        private void SelectTimeControl(TimeControl tc, string? tag = null)
        {
            var accent = TryFindResource("SfAccentBrush") as Brush ?? Brushes.Goldenrod;
            var border = TryFindResource("SfBorderBrush") as Brush ?? Brushes.Gray;

            // Alle Border-Tiles zurücksetzen
            foreach (var tile in new[] { TcBullet, TcBlitz, TcRapid, TcStandard })
                { tile.BorderBrush = border; tile.BorderThickness = new Thickness(1); }

            // Gewähltes Tile hervorheben
            string preset = tag ?? (tc switch
            {
                TimeControl.Bullet   => "Bullet",
                TimeControl.Blitz    => "Blitz",
                TimeControl.Rapid    => "Rapid",
                _                    => "Standard"
            });

            var selected = preset switch { "Bullet" => TcBullet, "Blitz" => TcBlitz, "Rapid" => TcRapid, _ => TcStandard };
            selected.BorderBrush = accent;
            selected.BorderThickness = new Thickness(2);

            // Spinner-Werte optisch an das Preset anpassen (nur Anzeige, kein DB-Schreiben)
            _updatingSpinners = true;
            switch (preset)
            {
                case "Bullet":   TxtHours.Text="0"; TxtMinutes.Text="1";  TxtSeconds.Text="0"; TxtIncrement.Text="0";  break;
                case "Blitz":    TxtHours.Text="0"; TxtMinutes.Text="5";  TxtSeconds.Text="0"; TxtIncrement.Text="3";  break;
                case "Rapid":    TxtHours.Text="0"; TxtMinutes.Text="15"; TxtSeconds.Text="0"; TxtIncrement.Text="10"; break;
                default:         TxtHours.Text="1"; TxtMinutes.Text="30"; TxtSeconds.Text="0"; TxtIncrement.Text="30"; break;
            }
            _updatingSpinners = false;

            TxtTimeControlInfo.Text = preset switch
            {
                "Bullet"  => LocalizationManager.T("TSetup_TcInfo_Bullet"),
                "Blitz"   => LocalizationManager.T("TSetup_TcInfo_Blitz"),
                "Rapid"   => LocalizationManager.T("TSetup_TcInfo_Rapid"),
                _         => LocalizationManager.T("TSetup_TcInfo_Classical")
            };
        }

        private void TcTime_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
            => e.Handled = !e.Text.All(char.IsDigit);

        private void TcTime_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            if (!int.TryParse(tb.Text, out int v)) { tb.Text = "0"; return; }
            int max  = tb.Name == "TxtHours" ? 23 : tb.Name == "TxtIncrement" ? 600 : 59;
            int clamped = Math.Clamp(v, 0, max);
            if (tb.Text != clamped.ToString()) tb.Text = clamped.ToString();
        }

        private void TcTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingSpinners) return;
            if (TxtTimeControlInfo == null) return;

            _selectedTimeControl = TimeControl.Custom;

            var border = TryFindResource("SfBorderBrush") as Brush ?? Brushes.Gray;
            foreach (var tile in new[] { TcBullet, TcBlitz, TcRapid, TcStandard })
            { tile.BorderBrush = border; tile.BorderThickness = new Thickness(1); }

            int.TryParse(TxtHours?.Text,     out int h);
            int.TryParse(TxtMinutes?.Text,   out int m);
            int.TryParse(TxtSeconds?.Text,   out int s);
            int.TryParse(TxtIncrement?.Text, out int inc);
            string timeStr = h > 0 ? $"{h}h {m:D2}m {s:D2}s" : $"{m}m {s:D2}s";
            TxtTimeControlInfo.Text = string.Format(LocalizationManager.T("TSetup_TcInfo_Custom"), timeStr, inc);
        }

        // --- Zwei-Phasen-Zeitkontrolle ---
        private void ChkTwoPhase_Changed(object sender, RoutedEventArgs e)
        {
            if (PanelPhase2 == null) return;
            PanelPhase2.Visibility = ChkTwoPhase.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // --- Tie-Break Combos ---
        private void PopulateTiebreakerCombos()
        {
            foreach (var cmb in new[] { CmbTb1, CmbTb2, CmbTb3 })
            {
                cmb.Items.Clear();
                foreach (var (key, tag) in _tbItems)
                    cmb.Items.Add(new ComboBoxItem { Content = LocalizationManager.T(key), Tag = tag });
            }
            SelectTb(CmbTb1, (int)TiebreakerType.BuchholzCut1);
            SelectTb(CmbTb2, (int)TiebreakerType.BuchholzFull);
            SelectTb(CmbTb3, (int)TiebreakerType.SonnebornBerger);
        }

        private void SelectTb(ComboBox cmb, int tbIndex)
        {
            foreach (ComboBoxItem item in cmb.Items)
                if ((int)item.Tag == tbIndex) { cmb.SelectedItem = item; return; }
            cmb.SelectedIndex = 0;
        }

        private static int GetTb(ComboBox cmb)
        {
            return cmb.SelectedItem is ComboBoxItem item ? (int)item.Tag : -1;
        }
    }
}
