using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Pribeno.Core.Models;
using Pribeno.Core.Licensing;
using Pribeno.Data;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views
{
    public partial class TournamentSetupPage : UserControl
    {
        private readonly AppDbContext _db;
        private int _currentStep = 1;
        private int _maxVisitedStep = 1;
        private int _rounds = 7; // for Swiss
        
        // Mode: 0=Swiss, 1=RoundRobin, 2=Knockout
        private int _modeIndex = 0;
        private bool _isTeamMode = false;
        private TimeControl _selectedTimeControl = TimeControl.Standard;
        private bool _updatingSpinners = false;

        // (displayKey, tieBreakerTypeValue). -1 = "none"
        private static readonly (string Key, int Value)[] _tbItems = new[]
        {
            ("TSet_Tb_BuchholzCut1",   (int)TiebreakerType.BuchholzCut1),
            ("TSet_Tb_BuchholzFull",   (int)TiebreakerType.BuchholzFull),
            ("TSet_Tb_MedianBuchholz", (int)TiebreakerType.MedianBuchholz),
            ("TSet_Tb_DoubleBuchholz", (int)TiebreakerType.DoubleBuchholz),
            ("TSet_Tb_SonnebornBerger",(int)TiebreakerType.SonnebornBerger),
            ("TSet_Tb_DirectEncounter",(int)TiebreakerType.DirectEncounter),
            ("TSet_Tb_Koya",           (int)TiebreakerType.Koya),
            ("TSet_Tb_Wins",           (int)TiebreakerType.NumberOfWins),
            ("TSet_Tb_None",           -1),
        };

        public TournamentSetupPage(AppDbContext db)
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
            RbPairingDutch.IsChecked      = App.Settings.Defaults.DefaultPairingMethod == (int)PairingMethod.Dutch;
            RbPairingSerpentine.IsChecked = App.Settings.Defaults.DefaultPairingMethod == (int)PairingMethod.Serpentine;
            RbPairingRandom.IsChecked     = App.Settings.Defaults.DefaultPairingMethod == (int)PairingMethod.Random;
            RbPairingManual.IsChecked     = App.Settings.Defaults.DefaultPairingMethod == (int)PairingMethod.Manual;
            if (!RbPairingDutch.IsChecked.Value && !RbPairingSerpentine.IsChecked.Value
                && !RbPairingRandom.IsChecked.Value && !RbPairingManual.IsChecked.Value)
                RbPairingDutch.IsChecked = true;
            UpdateStepUi();
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateCurrentStep())
                return;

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

        private void RailStep_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is Border b
                && int.TryParse(b.Tag?.ToString(), out var clickedStep)
                && clickedStep != _currentStep
                && clickedStep <= _maxVisitedStep)
            {
                if (clickedStep > _currentStep && !ValidateCurrentStep()) return;
                _currentStep = clickedStep;
                UpdateStepUi();
            }
        }

        private bool ValidateCurrentStep()
        {
            if (_currentStep == 1 && string.IsNullOrWhiteSpace(TxtName.Text))
            {
                AppDialog.Warn(Localization.LocalizationManager.T("TSet_Warn_NameRequired"), Localization.LocalizationManager.T("TSet_Warn_NameRequiredTitle"));
                return false;
            }
            return true;
        }

        private void UpdateStepUi()
        {
            Step1.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            Step2.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
            Step3.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;

            BtnBack.Visibility   = _currentStep > 1 ? Visibility.Visible : Visibility.Collapsed;
            BtnNext.Visibility   = _currentStep < 3 ? Visibility.Visible : Visibility.Collapsed;
            BtnCreate.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;

            UpdateRailStep(RailStep1, RailDot1, RailDotText1, RailTitle1, 1);
            UpdateRailStep(RailStep2, RailDot2, RailDotText2, RailTitle2, 2);
            UpdateRailStep(RailStep3, RailDot3, RailDotText3, RailTitle3, 3);

            var subtitle = _currentStep switch
            {
                1 => Localization.LocalizationManager.T("TSetup_Subtitle1"),
                2 => Localization.LocalizationManager.T("TSetup_Subtitle2"),
                _ => Localization.LocalizationManager.T("TSetup_Subtitle3"),
            };
            if (Window.GetWindow(this) is MainWindow mw)
                mw.SetPageHeader(Localization.LocalizationManager.T("TSetup_PageTitle"), subtitle);
        }

        /// <summary>
        /// Phone-style rail button: dot (number → circle "✓" once done) + step title.
        /// Click jumps to an already-visited step (mirrors mobile wizard behaviour).
        /// </summary>
        private void UpdateRailStep(Border item, Border dot, TextBlock dotText, TextBlock title, int step)
        {
            var isCurrent = step == _currentStep;
            var isDone = step < _currentStep;
            var isVisited = step <= _maxVisitedStep && !isCurrent;

            dot.Background = (isCurrent || isDone)
                ? (System.Windows.Media.Brush)FindResource("SfAccentBrush")
                : (System.Windows.Media.Brush)FindResource("SfBorderBrush");
            dotText.Text = isDone ? "✓" : step.ToString();
            dotText.Foreground = (isCurrent || isDone)
                ? (System.Windows.Media.Brush)FindResource("SfBgBrush")
                : (System.Windows.Media.Brush)FindResource("SfTextMutedBrush");
            title.FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal;
            title.Foreground = isCurrent
                ? (System.Windows.Media.Brush)FindResource("SfAccentBrush")
                : isDone ? (System.Windows.Media.Brush)FindResource("SfTextBrush")
                         : (System.Windows.Media.Brush)FindResource("SfTextMutedBrush");
            item.Cursor = isVisited ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            bool isTeam      = _isTeamMode;
            bool isKo        = _modeIndex == 2;

            TournamentMode mode = _modeIndex switch { 1 => TournamentMode.RoundRobin, 2 => TournamentMode.Knockout, _ => TournamentMode.Swiss };
            var ratingSys = CmbRating.SelectedIndex switch { 1 => RatingSystem.Fide, 2 => RatingSystem.Both, _ => RatingSystem.Dwz };

            bool isDoubleRR = (mode == TournamentMode.RoundRobin) && ChkDoubleRR.IsChecked == true;

            int teamBoards = (int)(NumTeamBoards.Value ?? App.Settings.Defaults.TeamBoardCount);
            TeamColorScheme teamColor = TeamColorScheme.HomeWhiteOnBoard1;
            if (CmbTeamColor.SelectedItem is ComboBoxItem item2 && Enum.TryParse<TeamColorScheme>(item2.Tag?.ToString(), out var c))
                teamColor = c;

            TeamKoTieBreakMode teamKoMode = TeamKoTieBreakMode.TopBoardStichkampf;
            if (CmbTeamKoTieBreak.SelectedItem is ComboBoxItem koItem && Enum.TryParse<TeamKoTieBreakMode>(koItem.Tag?.ToString(), out var km))
                teamKoMode = km;

            TeamTiebreaker teamTb1 = TeamTiebreaker.BoardPoints;
            if (CmbTeamTb1.SelectedItem is ComboBoxItem t1 && Enum.TryParse<TeamTiebreaker>(t1.Tag?.ToString(), out var tb1))
                teamTb1 = tb1;

            TeamTiebreaker teamTb2 = TeamTiebreaker.BerlinerWertung;
            if (CmbTeamTb2.SelectedItem is ComboBoxItem t2 && Enum.TryParse<TeamTiebreaker>(t2.Tag?.ToString(), out var tb2))
                teamTb2 = tb2;

            var lic = LicenseService.Instance;
            if (isTeam && !lic.IsFeatureEnabled(Feature.TeamTournament))
            { LicenseUpgradePrompt.Show(Localization.LocalizationManager.T("TSetup_Lic_TeamTitle"), Localization.LocalizationManager.T("TSetup_Lic_TeamBody"), LicenseEdition.Profi); return; }
            if (mode == TournamentMode.Knockout && !lic.IsFeatureEnabled(Feature.Knockout))
            { LicenseUpgradePrompt.Show(Localization.LocalizationManager.T("TSet_Lic_KnockoutTitle"), Localization.LocalizationManager.T("TSet_Lic_KnockoutBody"), LicenseEdition.Profi); return; }
            if (isDoubleRR && !lic.IsFeatureEnabled(Feature.DoubleRoundRobin))
            { LicenseUpgradePrompt.Show(Localization.LocalizationManager.T("TSet_Lic_DoubleRrTitle"), Localization.LocalizationManager.T("TSet_Lic_DoubleRrBody"), LicenseEdition.Profi); return; }

            int bracketSize = 0;
            int totalRounds;
            if (mode == TournamentMode.Knockout)
            {
                bracketSize = GetSelectedBracketSize();
                totalRounds = (int)Math.Log2(Math.Max(bracketSize, 2));
            }
            else if (mode == TournamentMode.RoundRobin)
            {
                totalRounds = 0;
            }
            else
            {
                totalRounds = _rounds;
            }

            RrPairingSystem rrSystem = mode != TournamentMode.RoundRobin || isTeam ? RrPairingSystem.Berger
                : RbSetupRrSlideRev.IsChecked == true ? RrPairingSystem.SlideBackward
                : RbSetupRrSlide.IsChecked == true ? RrPairingSystem.SlideForward
                : RrPairingSystem.Berger;

            PairingMethod pairing;
            if (RbPairingSerpentine.IsChecked == true)      pairing = PairingMethod.Serpentine;
            else if (RbPairingRandom.IsChecked == true)     pairing = PairingMethod.Random;
            else if (RbPairingManual.IsChecked == true)     pairing = PairingMethod.Manual;
            else                                            pairing = PairingMethod.Dutch;

            var scoreSys = !isKo && RbScoreFootball.IsChecked == true
                ? ScoreSystem.Football
                : ScoreSystem.Standard;
            double byeVal = !isKo && RbByeDraw.IsChecked == true ? 0.5 : 1.0;

            FirstRoundColorRule colorRule = RbColorWhite.IsChecked == true
                ? FirstRoundColorRule.White
                : RbColorBlack.IsChecked == true
                    ? FirstRoundColorRule.Black
                    : FirstRoundColorRule.Random;

            // Knockout events have no configurable tiebreak list.
            List<TiebreakerType> tiebreakers;
            if (isKo)
            {
                tiebreakers = new List<TiebreakerType>();
            }
            else
            {
                tiebreakers = new[] { GetTb(CmbTb1), GetTb(CmbTb2), GetTb(CmbTb3) }
                    .Where(i => i >= 0)
                    .Select(i => (TiebreakerType)i)
                    .ToList();
                if (tiebreakers.Count == 0)
                    tiebreakers = new List<TiebreakerType> {
                        TiebreakerType.BuchholzCut1,
                        TiebreakerType.BuchholzFull,
                        TiebreakerType.SonnebornBerger,
                        TiebreakerType.DirectEncounter };
            }

            // Time Control
            int.TryParse(TxtHours.Text, out var tcH);
            int.TryParse(TxtMinutes.Text, out var tcM);
            int.TryParse(TxtSeconds.Text, out var tcS);
            int.TryParse(TxtIncrement.Text, out var tcInc);
            int totalSecs = tcH * 3600 + tcM * 60 + tcS;

            bool tcTwoPhase = ChkTwoPhase.IsChecked == true;
            int tcMoveLimit = (int)(NumMoveLimit.Value ?? 40);
            int.TryParse(TxtHours2.Text, out var tc2H);
            int.TryParse(TxtMinutes2.Text, out var tc2M);
            int.TryParse(TxtSeconds2.Text, out var tc2S);
            int.TryParse(TxtIncrement2.Text, out var tc2Inc);
            int totalSecs2 = tc2H * 3600 + tc2M * 60 + tc2S;

            var tourney = new Tournament
            {
                Name                = TxtName.Text.Trim(),
                Location            = TxtLocation.Text.Trim(),
                Arbiter             = TxtArbiter.Text.Trim(),
                Organizer           = TxtOrganizer.Text.Trim(),
                StartDate           = DpStart.SelectedDate ?? DateTime.Today,
                EndDate             = DpEnd.SelectedDate,
                Mode                = mode,
                RatingSystem        = ratingSys,
                IsRated             = ChkIsRated.IsChecked == true,
                TotalRounds         = totalRounds,
                BracketSize         = bracketSize,
                IsDoubleRoundRobin  = isDoubleRR,
                IsTeamTournament    = isTeam,
                TeamBoardCount      = isTeam ? teamBoards : 4,
                TeamIsRoundRobin    = isTeam && (mode == TournamentMode.RoundRobin),
                TeamScoringMode     = TeamScoringMode.MatchPoints,
                TeamColorScheme     = isTeam ? teamColor : TeamColorScheme.HomeWhiteOnBoard1,
                TeamKoTieBreakMode  = isTeam ? teamKoMode : TeamKoTieBreakMode.TopBoardStichkampf,
                TeamTiebreaker1     = isTeam ? teamTb1 : TeamTiebreaker.BoardPoints,
                TeamTiebreaker2     = isTeam ? teamTb2 : TeamTiebreaker.BerlinerWertung,
                TimeControl         = _selectedTimeControl,
                TcSeconds           = totalSecs,
                TcIncrement         = tcInc,
                TcTwoPhase          = tcTwoPhase,
                TcMoveLimit         = tcMoveLimit,
                TcTime2Secs         = totalSecs2,
                TcIncrement2        = tc2Inc,

                ThirdPlaceMatch     = isKo && ChkThirdPlaceMatch.IsChecked == true,
                KoRandomDraw        = isKo && RbKoModeRandomDraw.IsChecked == true,
                RrPairingSystem     = rrSystem,

                // Club protection is not offered for round-robin events.
                ClubProtection        = mode != TournamentMode.RoundRobin && ChkClubProtection.IsChecked == true,
                ClubProtectionRounds  = (int)(NumClubProtectionRounds.Value ?? 3),

                ScoreSystem         = scoreSys,
                ByeValue            = byeVal,
                FirstRoundColor     = colorRule,
                PairingMethod       = pairing,
                Tiebreakers         = tiebreakers,
            };

            _db.Tournaments.Add(tourney);
            _db.SaveChanges();

            // Open the newly created tournament.
            if (Window.GetWindow(this) is MainWindow mw)
                mw.OpenCreatedTournament();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mw) mw.GoBackFeaturePage();
        }

        /// <summary>
        /// Standalone-player vs. team switcher (phone-style mode tiles).
        /// Tag "single" / "team"; team-only UI (board count, team KO tie-break
        /// mode, team-score tiebreakers) is shown only when team is selected.
        /// </summary>
        private void PlayModeTile_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not Border b) return;
            _isTeamMode = (b.Tag?.ToString() == "team");
            UpdatePlayModeTiles();

            if (CardTeamSettings == null) return;
            CardTeamSettings.Visibility = _isTeamMode ? Visibility.Visible : Visibility.Collapsed;

            if (_isTeamMode)
            {
                NumTeamBoards.Value = App.Settings.Defaults.TeamBoardCount;
            }

            UpdateTeamKoOptionsVisibility();
            UpdateStep3Visibility();
        }

        private void UpdatePlayModeTiles()
        {
            var accent = TryFindResource("SfAccentBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Goldenrod;
            var border = TryFindResource("SfBorderBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
            TilePlaySingle.BorderBrush = _isTeamMode ? border : accent;
            TilePlayTeam.BorderBrush = _isTeamMode ? accent : border;
        }

        private void UpdateTeamKoOptionsVisibility()
        {
            if (PanelTeamKoOptions == null) return;
            bool isKo = _modeIndex == 2;
            PanelTeamKoOptions.Visibility = (_isTeamMode && isKo) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetupModeTile_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not Border b) return;
            _modeIndex = b.Tag?.ToString() switch { "rr" => 1, "ko" => 2, _ => 0 };
            UpdateSetupModeTiles();
            ApplyModeSelection();
        }

        private void UpdateSetupModeTiles()
        {
            var accent = TryFindResource("SfAccentBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Goldenrod;
            var border = TryFindResource("SfBorderBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
            SetupTileSwiss.BorderBrush = _modeIndex == 0 ? accent : border;
            SetupTileRR.BorderBrush    = _modeIndex == 1 ? accent : border;
            SetupTileKO.BorderBrush    = _modeIndex == 2 ? accent : border;
        }

        private void ApplyModeSelection()
        {
            if (PanelRROptions == null) return;
            bool isRR = _modeIndex == 1, isKO = _modeIndex == 2;
            UpdateTeamKoOptionsVisibility();
            PanelRROptions.Visibility       = isRR ? Visibility.Visible : Visibility.Collapsed;
            // Pairing method (Dutch/Serpentine/Random/Manual) is a Swiss-round concept.
            if (PanelSwissPairing != null)
                PanelSwissPairing.Visibility = (isRR || isKO) ? Visibility.Collapsed : Visibility.Visible;
            if (!isRR) ChkDoubleRR.IsChecked = false;
            PanelRoundsColumn.Visibility    = isRR ? Visibility.Collapsed : Visibility.Visible;
            if (!isRR)
            {
                PanelRoundsStepper.Visibility = isKO ? Visibility.Collapsed : Visibility.Visible;
                CmbKoBracket.Visibility       = isKO ? Visibility.Visible   : Visibility.Collapsed;
                PnlKoMode.Visibility          = isKO ? Visibility.Visible   : Visibility.Collapsed;
            }
            UpdateStep3Visibility();
            if (PanelClubProtection != null)
                PanelClubProtection.Visibility = isRR
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            UpdateRRHint();
        }

        private void UpdateStep3Visibility()
        {
            if (PanelKoOptions == null) return;
            bool isTeam = _isTeamMode;
            bool isKo = _modeIndex == 2;
            PanelKoOptions.Visibility = isKo ? Visibility.Visible : Visibility.Collapsed;
            bool koOrTeam = isKo || isTeam;
            PanelStandardScoring.Visibility = koOrTeam ? Visibility.Collapsed : Visibility.Visible;
            PanelTiebreakers.Visibility     = koOrTeam ? Visibility.Collapsed : Visibility.Visible;
            if (PanelColorStart != null) PanelColorStart.Visibility = isTeam ? Visibility.Collapsed : Visibility.Visible;
            if (PnlRrSystem != null) PnlRrSystem.Visibility = isTeam ? Visibility.Collapsed : Visibility.Visible;

            // Team-score tiebreakers are shown for team mode only.
            if (PanelTeamTiebreakers != null)
                PanelTeamTiebreakers.Visibility = isTeam ? Visibility.Visible : Visibility.Collapsed;
        }

        private int GetSelectedBracketSize()
        {
            if (CmbKoBracket.SelectedItem is ComboBoxItem item
                && int.TryParse(item.Tag?.ToString(), out var size))
                return size;
            return 8;
        }

        private void BtnRoundsMinus_Click(object sender, RoutedEventArgs e) => SetRounds(_rounds - 1);
        private void BtnRoundsPlus_Click(object sender, RoutedEventArgs e) => SetRounds(_rounds + 1);

        private void SetRounds(int value)
        {
            _rounds = Math.Clamp(value, 1, 60);
            TxtRoundsValue.Text = _rounds.ToString();
        }

        private void ChkDoubleRR_Changed(object sender, RoutedEventArgs e) => UpdateRRHint();

        private void UpdateRRHint()
        {
            if (TxtRRHint == null) return;
            bool isDouble = ChkDoubleRR.IsChecked == true;
            TxtRRHint.Text = isDouble
                ? Localization.LocalizationManager.T("TSetup_RRHint_Double")
                : Localization.LocalizationManager.T("TSetup_RRHint_Single");
        }

        // ---- Time Control selector ----

        private void TimeControl_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not Border b) return;
            string tag = b.Tag?.ToString() ?? "";
            _selectedTimeControl = tag switch
            {
                "Bullet"   => TimeControl.Bullet,
                "Blitz"    => TimeControl.Blitz,
                "Rapid"    => TimeControl.Rapid,
                _          => TimeControl.Standard,
            };
            SelectTimeControl(_selectedTimeControl, tag);
        }

        private void SelectTimeControl(TimeControl tc, string? tag = null)
        {
            var accent = TryFindResource("SfAccentBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Goldenrod;
            var border = TryFindResource("SfBorderBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;

            // Reset all borders
            foreach (var b in new[] { TcBullet, TcBlitz, TcRapid, TcStandard })
            { b.BorderBrush = border; b.BorderThickness = new Thickness(1); }

            tag ??= tc switch { TimeControl.Bullet => "Bullet", TimeControl.Blitz => "Blitz", TimeControl.Rapid => "Rapid", _ => "Standard" };

            var sel = tag switch { "Bullet" => TcBullet, "Blitz" => TcBlitz, "Rapid" => TcRapid, _ => TcStandard };
            sel.BorderBrush = accent;
            sel.BorderThickness = new Thickness(2);

            _updatingSpinners = true;
            switch (tag)
            {
                case "Bullet":   TxtHours.Text = "0"; TxtMinutes.Text = "1"; TxtSeconds.Text = "0"; TxtIncrement.Text = "0";  break;
                case "Blitz":    TxtHours.Text = "0"; TxtMinutes.Text = "5"; TxtSeconds.Text = "0"; TxtIncrement.Text = "3";  break;
                case "Rapid":    TxtHours.Text = "0"; TxtMinutes.Text = "15"; TxtSeconds.Text = "0"; TxtIncrement.Text = "10"; break;
                default:         TxtHours.Text = "1"; TxtMinutes.Text = "30"; TxtSeconds.Text = "0"; TxtIncrement.Text = "30"; break;
            }
            _updatingSpinners = false;

            TxtTimeControlInfo.Text = tag switch
            {
                "Bullet" => Localization.LocalizationManager.T("TSetup_TcInfo_Bullet"),
                "Blitz"  => Localization.LocalizationManager.T("TSetup_TcInfo_Blitz"),
                "Rapid"  => Localization.LocalizationManager.T("TSetup_TcInfo_Rapid"),
                _        => Localization.LocalizationManager.T("TSetup_TcInfo_Classical"),
            };
        }

        private void TcTime_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void TcTime_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            if (!int.TryParse(tb.Text, out var val)) { tb.Text = "0"; return; }
            int clamped = tb.Name switch
            {
                "TxtHours"   => Math.Clamp(val, 0, 23),
                "TxtMinutes" => Math.Clamp(val, 0, 59),
                "TxtSeconds" => Math.Clamp(val, 0, 59),
                _            => Math.Clamp(val, 0, 600),
            };
            if (tb.Text != clamped.ToString()) tb.Text = clamped.ToString();
        }

        private void TcTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingSpinners) return;
            if (TxtTimeControlInfo == null) return;
            _selectedTimeControl = TimeControl.Custom;
            var border = TryFindResource("SfBorderBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
            foreach (var b in new[] { TcBullet, TcBlitz, TcRapid, TcStandard })
            { b.BorderBrush = border; b.BorderThickness = new Thickness(1); }

            int.TryParse(TxtHours?.Text, out var hh);
            int.TryParse(TxtMinutes?.Text, out var mm);
            int.TryParse(TxtSeconds?.Text, out var ss);
            int.TryParse(TxtIncrement?.Text, out var inc);
            string timeStr = hh > 0 ? $"{hh}h {mm:D2}m {ss:D2}s" : $"{mm:D2}m {ss:D2}s";
            TxtTimeControlInfo.Text = string.Format(Localization.LocalizationManager.T("TSetup_TcInfo_Custom"), timeStr, inc);
        }

        private void ChkTwoPhase_Changed(object sender, RoutedEventArgs e)
        {
            if (PanelPhase2 == null) return;
            PanelPhase2.Visibility = ChkTwoPhase.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---- Tiebreaker combos ----

        private void PopulateTiebreakerCombos()
        {
            foreach (var cmb in new[] { CmbTb1, CmbTb2, CmbTb3 })
            {
                cmb.Items.Clear();
                foreach (var (key, val) in _tbItems)
                    cmb.Items.Add(new ComboBoxItem { Content = Localization.LocalizationManager.T(key), Tag = val });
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
            => cmb.SelectedItem is ComboBoxItem item ? (int)item.Tag : -1;
    }
}
