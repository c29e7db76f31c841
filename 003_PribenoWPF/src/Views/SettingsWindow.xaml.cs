/*
 * Code-behind for a settings dialog that edits the app-wide settings object in App.Settings,
 * mainly its Defaults block plus the design theme. The constructor fills five tiebreaker combo
 * boxes from a fixed table, copies every stored value into the controls, and only then clears
 * _loading. SaveToSettings reverses that mapping with the same integer codes and persists once
 * through Save. The theme combo is the exception: it persists and applies immediately on change.
 * Reset shows factory values by briefly swapping in a fresh TournamentDefaults and reloading.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

/// <summary>
/// Einstellungen-Dialog: Defaults für neue Turniere + App-Verhalten.
/// </summary>
public partial class SettingsWindow : MetroWindow
{
    /// <summary>Tiebreaker-Konstanten für ComboBoxen</summary>
    private static readonly (string Name, int Value)[] _tbItems =
    [
        ("Buchholz (voll)",   0),
        ("Buchholz (Cut-1)",  1),
        ("Buchholz (Cut-2)",  2),
        ("Sonneborn-Berger",  3),
        ("Direkter Vergleich",4),
        ("Anzahl Siege",      5),
        ("Keine Wertung",    -1),
    ];

    /// <summary>
    /// True during construction and during reset; both change handlers return early while it is
    /// set, so filling the controls neither persists the theme nor re-runs the team panel update.
    /// </summary>
    private bool _loading = true;

    public SettingsWindow()
    {
        InitializeComponent();
        // Must run before LoadFromSettings, because SelectTb searches these items and would
        // otherwise find nothing to select.
        PopulateTiebreakerCombos();
        LoadFromSettings();
        _loading = false;
    }

    // ══════════════════════════════════════════════════════════════
    // Helfer
    // ══════════════════════════════════════════════════════════════

    private void PopulateTiebreakerCombos()
    {
        foreach (var cmb in new[] { CmbSwissTb2, CmbSwissTb3, CmbSwissTb4, CmbRrTb2, CmbRrTb3 })
        {
            // Clearing first guarantees each combo holds exactly the seven entries of _tbItems.
            cmb.Items.Clear();
            foreach (var (name, value) in _tbItems)
                cmb.Items.Add(new ComboBoxItem { Content = name, Tag = value });
        }
    }

    /// <summary>
    /// Matches by Tag code rather than by position, since "Keine Wertung" is -1 and sits last; an
    /// unknown code such as 9 falls back to index 0, Buchholz (voll).
    /// </summary>
    private static void SelectTb(ComboBox cmb, int tbIndex)
    {
        foreach (ComboBoxItem item in cmb.Items)
            if ((int)item.Tag == tbIndex) { cmb.SelectedItem = item; return; }
        cmb.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns -1 when nothing is selected, which is the same code as "Keine Wertung".
    /// </summary>
    private static int GetTb(ComboBox cmb)
    {
        if (cmb.SelectedItem is ComboBoxItem item)
            return (int)item.Tag;
        return -1;
    }

    // ══════════════════════════════════════════════════════════════
    // Laden
    // ══════════════════════════════════════════════════════════════

    private void LoadFromSettings()
    {
        var s = App.Settings;
        var d = s.Defaults;

        // Design-Theme in ComboBox selektieren
        SelectDesignTheme(s.DesignTheme);

        // Paarung
        RbPairingDutch.IsChecked      = d.DefaultPairingMethod == 0;
        // Codes are not in display order: 1 means random and 2 serpentine, and SaveToSettings uses
        // the same mapping. A stored value outside 0–3 checks no button, and saving then writes 0.
        RbPairingSerpentine.IsChecked = d.DefaultPairingMethod == 2;
        RbPairingRandom.IsChecked     = d.DefaultPairingMethod == 1;
        RbPairingManual.IsChecked     = d.DefaultPairingMethod == 3;

        // Wertung
        RbScoreStandard.IsChecked = d.ScoreSystem == 0;
        RbScoreFootball.IsChecked = d.ScoreSystem == 1;
        // Any value of 1.0 or more counts as a win and anything lower as a draw; saving writes
        // only 1.0 or 0.5, so a stored 0.0 reloads as draw and is saved back as 0.5.
        RbByeWin.IsChecked        = d.ByeValue >= 1.0;
        RbByeDraw.IsChecked       = d.ByeValue < 1.0;
        RbColorRandom.IsChecked   = d.FirstRoundColor == 0;
        RbColorWhite.IsChecked    = d.FirstRoundColor == 1;
        RbColorBlack.IsChecked    = d.FirstRoundColor == 2;
        NumDefaultRating.Value    = d.DefaultRatingUnrated;

        // Schweizer System
        SelectTb(CmbSwissTb2, d.SwissTb2);
        SelectTb(CmbSwissTb3, d.SwissTb3);
        SelectTb(CmbSwissTb4, d.SwissTb4);
        ChkSwissAccelerated.IsChecked = d.SwissAccelerated;

        // Rundenturnier
        RbRrBerger.IsChecked    = d.RrPairingAlgorithm == 0;
        RbRrSlide.IsChecked     = d.RrPairingAlgorithm == 1;
        RbRrSlideRev.IsChecked  = d.RrPairingAlgorithm == 2;
        SelectTb(CmbRrTb2, d.RrTb2);
        SelectTb(CmbRrTb3, d.RrTb3);

        // KO
        SelectBracketSize(d.KoDefaultBracketSize);
        ChkKoThirdPlace.IsChecked = d.KoThirdPlaceMatch;

        // Mannschaft
        NumTeamBoardCount.Value    = d.TeamBoardCount;
        RbTeamSwiss.IsChecked      = !d.TeamIsRoundRobin;
        RbTeamRR.IsChecked         = d.TeamIsRoundRobin;
        RbTeamSeedDutch.IsChecked  = d.TeamSeedingMethod == 0;
        RbTeamSeedSerpentine.IsChecked = d.TeamSeedingMethod == 2;
        RbTeamSeedRandom.IsChecked = d.TeamSeedingMethod == 1;
        RbTeamSeedManual.IsChecked = d.TeamSeedingMethod == 3;
        NumTeamDefaultRounds.Value = d.TeamDefaultRounds;
        RbTeamGlobByeWin.IsChecked  = d.TeamByeValue >= 1.0;
        RbTeamGlobByeDraw.IsChecked = d.TeamByeValue < 1.0;
        // Called directly because RbTeamGlobMode_Changed ignores the checks above while _loading
        // is set.
        UpdateTeamGlobModeUi(d.TeamIsRoundRobin);

        // Turnierinfo
        TxtDefaultArbiter.Text   = d.DefaultArbiter;
        TxtDefaultOrganizer.Text = d.DefaultOrganizer;
        TxtDefaultVenue.Text     = d.DefaultVenue;
    }

    private void SelectDesignTheme(int theme)
    {
        // Tags are parsed from their string form, so items whose Tag is missing or not numeric are
        // skipped; no match selects index 0.
        foreach (ComboBoxItem item in CmbDesignTheme.Items)
            if (int.TryParse(item.Tag?.ToString(), out int v) && v == theme)
            { CmbDesignTheme.SelectedItem = item; return; }
        CmbDesignTheme.SelectedIndex = 0;
    }

    private void SelectBracketSize(int size)
    {
        foreach (ComboBoxItem item in CmbKoBracketSize.Items)
            if (int.TryParse(item.Tag?.ToString(), out int v) && v == size)
            { CmbKoBracketSize.SelectedItem = item; return; }
        CmbKoBracketSize.SelectedIndex = 1; // 8er als Fallback
    }

    // ══════════════════════════════════════════════════════════════
    // Speichern
    // ══════════════════════════════════════════════════════════════

    private void SaveToSettings()
    {
        var s = App.Settings;

        // Design-Theme
        if (CmbDesignTheme.SelectedItem is ComboBoxItem themeItem &&
            int.TryParse(themeItem.Tag?.ToString(), out int newTheme))
        {
            // Theme and bracket size are only overwritten when the selected item has a numeric
            // Tag; otherwise the previous value stays.
            s.DesignTheme = newTheme;
        }

        // Each ternary chain turns the radio buttons back into the codes LoadFromSettings reads;
        // with no button checked the last branch yields 0.
        var d = s.Defaults;

        // Paarung
        d.DefaultPairingMethod = RbPairingRandom.IsChecked == true ? 1 :
                                 RbPairingSerpentine.IsChecked == true ? 2 :
                                 RbPairingManual.IsChecked == true ? 3 : 0;

        // Wertung
        d.ScoreSystem     = RbScoreFootball.IsChecked == true ? 1 : 0;
        d.ByeValue        = RbByeDraw.IsChecked == true ? 0.5 : 1.0;
        d.FirstRoundColor = RbColorWhite.IsChecked == true ? 1 :
                            RbColorBlack.IsChecked == true ? 2 : 0;
        // An empty numeric field gives null, so 1400 is used; the cast drops any fractional part.
        d.DefaultRatingUnrated = (int)(NumDefaultRating.Value ?? 1400);

        // Tiebreakers
        d.SwissTb2 = GetTb(CmbSwissTb2);
        d.SwissTb3 = GetTb(CmbSwissTb3);
        d.SwissTb4 = GetTb(CmbSwissTb4);
        d.SwissAccelerated = ChkSwissAccelerated.IsChecked == true;

        d.RrPairingAlgorithm = RbRrSlide.IsChecked == true ? 1 :
                               RbRrSlideRev.IsChecked == true ? 2 : 0;
        d.RrTb2 = GetTb(CmbRrTb2);
        d.RrTb3 = GetTb(CmbRrTb3);

        // KO
        if (CmbKoBracketSize.SelectedItem is ComboBoxItem bsItem &&
            int.TryParse(bsItem.Tag?.ToString(), out int bs))
        {
            d.KoDefaultBracketSize = bs;
        }
        d.KoThirdPlaceMatch = ChkKoThirdPlace.IsChecked == true;

        // Mannschaft
        d.TeamBoardCount       = (int)(NumTeamBoardCount.Value ?? 4);
        d.TeamIsRoundRobin     = RbTeamRR.IsChecked == true;
        d.TeamSeedingMethod    = RbTeamSeedSerpentine.IsChecked == true ? 2 :
                                 RbTeamSeedRandom.IsChecked == true ? 1 :
                                 RbTeamSeedManual.IsChecked == true ? 3 : 0;
        // Empty numeric fields fall back to 4 boards and 7 rounds.
        d.TeamDefaultRounds    = (int)(NumTeamDefaultRounds.Value ?? 7);
        // Written even in round-robin mode, where the bye panel is hidden.
        d.TeamByeValue         = RbTeamGlobByeDraw.IsChecked == true ? 0.5 : 1.0;

        // Turnierinfo
        d.DefaultArbiter   = TxtDefaultArbiter.Text.Trim();
        d.DefaultOrganizer = TxtDefaultOrganizer.Text.Trim();
        d.DefaultVenue     = TxtDefaultVenue.Text.Trim();

        // Everything above only changes the in-memory object; this single call persists it.
        s.Save();
    }

    // ══════════════════════════════════════════════════════════════
    // Events
    // ══════════════════════════════════════════════════════════════

    private void UpdateTeamGlobModeUi(bool isRR)
    {
        // Only Swiss team mode shows the rounds and bye panels; hiding them does not stop their
        // values from being saved.
        BorderTeamGlobRounds.Visibility = isRR ? Visibility.Collapsed : Visibility.Visible;
        BorderTeamGlobBye.Visibility    = isRR ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RbTeamGlobMode_Changed(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked during loading raises this event, so it is ignored then.
        if (_loading) return;
        UpdateTeamGlobModeUi(RbTeamRR.IsChecked == true);
    }

    private void CmbDesignTheme_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Sofort auf App + Settings anwenden beim Umschalten
        if (_loading) return;
        // Applied and saved at once, independent of BtnSave_Click, so a theme change survives
        // closing without saving; during reset the reload reselects the unchanged theme.
        if (CmbDesignTheme.SelectedItem is ComboBoxItem item &&
            int.TryParse(item.Tag?.ToString(), out int theme))
        {
            App.Settings.DesignTheme = theme;
            App.Settings.Save();
            ThemeService.Apply(theme);
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        SaveToSettings();
        AppDialog.Info("Einstellungen gespeichert.\n\nNeue Turniere verwenden diese Werte als Vorlage.", "Gespeichert");
        // Setting DialogResult closes a window shown with ShowDialog and reports true to the
        // caller.
        DialogResult = true;
    }

    private void BtnResetDefaults_Click(object sender, RoutedEventArgs e)
    {
        if (!AppDialog.Confirm("Alle Einstellungen auf Werksstandard zurücksetzen?", "Standard wiederherstellen"))
            return;

        // Only the controls show the factory tournament defaults; the design theme stays as it is. Nothing is
        // persisted until Save is clicked.
        var current = App.Settings.Defaults;
        // The swap lets LoadFromSettings read factory values without a separate code path; the
        // finally block puts the original object back even if loading throws, and a later Save
        // writes the controls into that restored object.
        App.Settings.Defaults = new TournamentDefaults();
        // Suppresses both change handlers while the controls are refilled.
        _loading = true;
        try
        {
            LoadFromSettings();
        }
        finally
        {
            App.Settings.Defaults = current;
            _loading = false;
        }
    }

    /// <summary>
    /// Closing discards unsaved control edits, but a theme change has already been persisted.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
