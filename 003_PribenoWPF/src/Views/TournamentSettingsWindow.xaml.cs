/*
 * Lets the user view and change the stored settings of one tournament, and offers tools for round
 * correction, late entry, player withdrawal and full reset. The constructor loads the first
 * tournament with its players through the shared database context. It fills the tiebreaker combo
 * boxes, copies every setting into the controls and then shows only the tabs that fit the
 * tournament's mode. Each save button writes its tab's controls back onto that tracked entity,
 * calls SaveChanges and sets DialogResult to true. The caller can then see that something changed.
 */
using MahApps.Metro.Controls;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

public partial class TournamentSettingsWindow : MetroWindow
{
    /// <summary>
    /// Shared context that tracks the loaded tournament; it is also handed to the round-correction
    /// and player-edit windows, so their saves go through the same tracking.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Tracked tournament entity; every save handler mutates it in place and relies on SaveChanges
    /// to persist the changes.
    /// </summary>
    private readonly Tournament _t;
    /// <summary>
    /// Filled each time the withdraw panel opens; its order matches the LstWithdraw items, so a
    /// list index selects the player directly.
    /// </summary>
    private System.Collections.Generic.List<TournamentPlayer> _activePlayers = new();

    // Tiebreaker-Optionen (Anzeigename → Wert)
    private static readonly (string Label, int Value)[] _tbItems =
    [
        ("Buchholz (voll)",    0),
        ("Buchholz (Cut-1)",   1),
        ("Buchholz (Cut-2)",   2),
        ("Sonneborn-Berger",   3),
        ("Direkter Vergleich", 4),
        ("Anzahl Siege",       5),
        ("Keine Wertung",     -1)
    ];

    public TournamentSettingsWindow(AppDbContext db)
    {
        InitializeComponent();
        _db = db;
        // First() throws if no tournament exists; with several, the one returned depends on the
        // database's default order.
        _t = _db.Tournaments
                .Include(t => t.TournamentPlayers).ThenInclude(tp => tp.Player)
                .First();

        // Combos must be filled before LoadAllSettings, because SelectTb searches the items that
        // exist at that moment.
        PopulateTiebreakerCombos();
        LoadAllSettings();
        ShowRelevantTab();
    }

    private void ShowRelevantTab()
    {
        // Passenden Tab anzeigen & andere ausblenden
        TabSwiss.Visibility = _t.Mode == TournamentMode.Swiss ? Visibility.Visible : Visibility.Collapsed;
        TabRR.Visibility    = _t.Mode == TournamentMode.RoundRobin ? Visibility.Visible : Visibility.Collapsed;
        TabKO.Visibility    = _t.Mode == TournamentMode.Knockout ? Visibility.Visible : Visibility.Collapsed;
        TabTeam.Visibility  = _t.IsTeamTournament ? Visibility.Visible : Visibility.Collapsed;
        // The round-count box is hidden for knockout and team tournaments; teams edit rounds on
        // their own tab.
        BorderRundenanzahl.Visibility = _t.Mode == TournamentMode.Knockout || _t.IsTeamTournament
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    // ── Tiebreaker-ComboBoxen befüllen ────────────────────────────────────

    private void PopulateTiebreakerCombos()
    {
        // Every combo gets the same seven items, each with its int value boxed in Tag; SelectTb
        // and GetTb later read that Tag back.
        foreach (var cmb in new[] { CmbTSwissTb1, CmbTSwissTb2, CmbTSwissTb3, CmbTRrTb1, CmbTRrTb2 })
        {
            cmb.Items.Clear();
            foreach (var (label, val) in _tbItems)
                cmb.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = label, Tag = val });
        }
    }

    private void SelectTb(System.Windows.Controls.ComboBox cmb, int tbIndex)
    {
        foreach (System.Windows.Controls.ComboBoxItem item in cmb.Items)
        {
            // On the first item whose Tag equals the value, select it; a value not in the list
            // falls back to the first item.
            if ((int)item.Tag == tbIndex) { cmb.SelectedItem = item; return; }
        }
        cmb.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns -1 when nothing is selected, which matches the "Keine Wertung" entry, so save
    /// handlers drop both cases the same way.
    /// </summary>
    private static int GetTb(System.Windows.Controls.ComboBox cmb)
        => cmb.SelectedItem is System.Windows.Controls.ComboBoxItem item ? (int)item.Tag : -1;

    // ── Einstellungen laden ───────────────────────────────────────────────

    private void LoadAllSettings()
    {
        // Gemeinsam
        TxtName.Text       = _t.Name;
        // A null SelectedDate is not written back here; the meta save keeps the old date in that
        // case.
        DpDate.SelectedDate = _t.StartDate;
        NumTotalRounds.Value = _t.TotalRounds;
        // The discard guard is tested first, so a team tournament always shows "Mannschaft"
        // whatever its Mode.
        TxtInfoMode.Text   = _t.Mode switch
        {
            _ when _t.IsTeamTournament => "Mannschaft",
            TournamentMode.Swiss       => "Schweizer System",
            TournamentMode.RoundRobin  => _t.IsDoubleRoundRobin ? "Rundenturnier (doppelrundig)" : "Rundenturnier",
            TournamentMode.Knockout    => "K.O.-System",
            _                          => _t.Mode.ToString()
        };
        // Any value other than Fide or Both is shown as DWZ.
        TxtInfoRating.Text = _t.RatingSystem switch
        {
            RatingSystem.Fide    => "ELO (FIDE)",
            RatingSystem.Both => "DWZ + ELO",
            _                    => "DWZ"
        };

        // Schweizer Settings
        RbTSwissDutch.IsChecked      = _t.PairingMethod == PairingMethod.Dutch;
        RbTSwissSerpentine.IsChecked = _t.PairingMethod == PairingMethod.Serpentine;
        RbTSwissRandom.IsChecked     = _t.PairingMethod == PairingMethod.Random;
        RbTSwissManual.IsChecked     = _t.PairingMethod == PairingMethod.Manual;
        RbTScoreStandard.IsChecked   = _t.ScoreSystem == ScoreSystem.Standard;
        RbTScoreFootball.IsChecked   = _t.ScoreSystem == ScoreSystem.Football;
        // A bye worth 1.0 or more shows as a win, anything less as a draw; saving writes back
        // exactly 1.0 or 0.5.
        RbTByeWin.IsChecked          = _t.ByeValue >= 1.0;
        RbTByeDraw.IsChecked         = _t.ByeValue < 1.0;
        RbTColorRandom.IsChecked     = _t.FirstRoundColor == FirstRoundColorRule.Random;
        RbTColorWhite.IsChecked      = _t.FirstRoundColor == FirstRoundColorRule.White;
        RbTColorBlack.IsChecked      = _t.FirstRoundColor == FirstRoundColorRule.Black;
        ChkTSwissAccelerated.IsChecked = _t.AcceleratedPairing;

        // A null list gets a default order. A shorter list falls back per slot: with one stored
        // entry, slot 1 shows it and slots 2 and 3 use the fixed fallbacks.
        var tbs = _t.Tiebreakers ?? new List<TiebreakerType> { TiebreakerType.BuchholzCut1, TiebreakerType.BuchholzFull, TiebreakerType.SonnebornBerger, TiebreakerType.DirectEncounter };
        SelectTb(CmbTSwissTb1, tbs.Count > 0 ? (int)tbs[0] : (int)TiebreakerType.BuchholzCut1);
        SelectTb(CmbTSwissTb2, tbs.Count > 1 ? (int)tbs[1] : (int)TiebreakerType.BuchholzFull);
        SelectTb(CmbTSwissTb3, tbs.Count > 2 ? (int)tbs[2] : (int)TiebreakerType.SonnebornBerger);

        // Rundenturnier Settings
        RbTRrScoreStandard.IsChecked = _t.ScoreSystem == ScoreSystem.Standard;
        RbTRrScoreFootball.IsChecked = _t.ScoreSystem == ScoreSystem.Football;
        // Berger is always checked; no stored value is read for it.
        RbTRrBerger.IsChecked        = true;
        // Round-robin combos read the same stored list as the Swiss combos, so both tabs show and
        // overwrite one shared tiebreaker order.
        SelectTb(CmbTRrTb1, tbs.Count > 0 ? (int)tbs[0] : (int)TiebreakerType.SonnebornBerger);
        SelectTb(CmbTRrTb2, tbs.Count > 1 ? (int)tbs[1] : (int)TiebreakerType.NumberOfWins);

        // KO Settings
        SelectKoBracket(_t.BracketSize);
        ChkTKoThirdPlace.IsChecked   = _t.ThirdPlaceMatch;
        ChkTKoTieBreak.IsChecked     = _t.KoTieBreakEnabled;
        NumKoMaxTieBreaks.Value      = _t.KoMaxTieBreaks;
        RbTKoSerpentine.IsChecked    = _t.PairingMethod == PairingMethod.Serpentine;
        RbTKoRandom.IsChecked        = _t.PairingMethod == PairingMethod.Random;
        RbTKoManual.IsChecked        = _t.PairingMethod == PairingMethod.Manual;
        // Dutch is checked exactly when none of the other three KO methods are. The IsChecked
        // values were just set from bools, so the null-forgiving Value reads are not null.
        RbTKoDutch.IsChecked         = !RbTKoSerpentine.IsChecked!.Value && !RbTKoRandom.IsChecked!.Value && !RbTKoManual.IsChecked!.Value;
        RbTKoColorRandom.IsChecked   = _t.FirstRoundColor == FirstRoundColorRule.Random;
        RbTKoColorWhite.IsChecked    = _t.FirstRoundColor == FirstRoundColorRule.White;
        RbTKoColorBlack.IsChecked    = _t.FirstRoundColor == FirstRoundColorRule.Black;

        // Mannschaft
        if (_t.IsTeamTournament)
        {
            NumTeamBoardCount.Value  = _t.TeamBoardCount;
            RbTeamSwiss.IsChecked    = !_t.TeamIsRoundRobin;
            RbTeamRR.IsChecked       = _t.TeamIsRoundRobin;
            // A stored round count of zero or less shows 7 instead.
            NumTeamRounds.Value      = _t.TotalRounds > 0 ? _t.TotalRounds : 7;
            RbTeamSeedRandom.IsChecked = _t.PairingMethod == PairingMethod.Random;
            RbTeamSeedManual.IsChecked = _t.PairingMethod == PairingMethod.Manual;
            RbTeamSeedRating.IsChecked = !RbTeamSeedRandom.IsChecked!.Value && !RbTeamSeedManual.IsChecked!.Value;
            RbTeamByeWin.IsChecked   = _t.ByeValue >= 1.0;
            RbTeamByeDraw.IsChecked  = _t.ByeValue < 1.0;
            // Called directly because RbTeamMode_Changed ignores events until the window is
            // loaded.
            UpdateTeamModeUi(_t.TeamIsRoundRobin);
        }
    }

    private void SelectKoBracket(int size)
    {
        foreach (System.Windows.Controls.ComboBoxItem item in CmbTKoBracket.Items)
        {
            // Tag is parsed from its text, so a string or int Tag both match; items whose Tag does
            // not parse are skipped, and no match selects the first item.
            if (int.TryParse(item.Tag?.ToString(), out int v) && v == size)
            { CmbTKoBracket.SelectedItem = item; return; }
        }
        CmbTKoBracket.SelectedIndex = 0;
    }

    // ── Grundeinstellungen speichern ──────────────────────────────────────

    private void BtnSaveMeta_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only name is rejected before anything is written to the entity.
        if (string.IsNullOrWhiteSpace(TxtName.Text))
        { AppDialog.Warn("Bitte einen Turniernamen eingeben.", "Pflichtfeld"); return; }

        _t.Name      = TxtName.Text.Trim();
        _t.StartDate = DpDate.SelectedDate ?? _t.StartDate;
        _db.SaveChanges();
        AppDialog.Info("Turnierdaten gespeichert.", "Gespeichert");
        // Setting DialogResult on a window opened with ShowDialog closes it and returns true to
        // the caller.
        DialogResult = true;
    }

    private void BtnSaveRounds_Click(object sender, RoutedEventArgs e)
    {
        // The numeric box's nullable value is cast to int, which truncates; an empty box keeps the
        // current count.
        int newRounds = (int)(NumTotalRounds.Value ?? _t.TotalRounds);
        // Example: with CurrentRound 5, entering 4 is rejected, while 5 or more is saved.
        if (newRounds < _t.CurrentRound)
        { AppDialog.Warn($"Rundenanzahl kann nicht kleiner als die aktuelle Runde ({_t.CurrentRound}) sein.", "Ungültig"); return; }
        _t.TotalRounds = newRounds;
        _db.SaveChanges();
        AppDialog.Info($"Rundenanzahl auf {newRounds} gesetzt.", "Gespeichert");
        DialogResult = true;
    }

    // ── Spezifische Turniereinstellungen speichern ────────────────────────

    private void BtnSaveSwissSettings_Click(object sender, RoutedEventArgs e)
    {
        // Radio buttons are tested in a fixed order, and Dutch is the fallback when none is
        // checked.
        _t.PairingMethod   = RbTSwissRandom.IsChecked == true ? PairingMethod.Random
            : RbTSwissSerpentine.IsChecked == true ? PairingMethod.Serpentine
            : RbTSwissManual.IsChecked == true ? PairingMethod.Manual
            : PairingMethod.Dutch;
        _t.ScoreSystem      = RbTScoreFootball.IsChecked == true ? ScoreSystem.Football : ScoreSystem.Standard;
        _t.ByeValue         = RbTByeDraw.IsChecked == true ? 0.5 : 1.0;
        _t.FirstRoundColor  = RbTColorWhite.IsChecked == true ? FirstRoundColorRule.White
            : RbTColorBlack.IsChecked == true ? FirstRoundColorRule.Black
            : FirstRoundColorRule.Random;
        _t.AcceleratedPairing = ChkTSwissAccelerated.IsChecked == true;

        // Slots set to "Keine Wertung" or left empty are dropped, and the rest keep combo order;
        // if all three are dropped, the old list is kept.
        var tbs = new[] { GetTb(CmbTSwissTb1), GetTb(CmbTSwissTb2), GetTb(CmbTSwissTb3) }
            .Where(i => i >= 0).Select(i => (TiebreakerType)i).ToList();
        _t.Tiebreakers = tbs.Count > 0 ? tbs : _t.Tiebreakers;

        _db.SaveChanges();
        AppDialog.Info("Schweizer-System-Einstellungen für dieses Turnier gespeichert.", "Gespeichert");
        DialogResult = true;
    }

    private void BtnSaveRrSettings_Click(object sender, RoutedEventArgs e)
    {
        _t.ScoreSystem = RbTRrScoreFootball.IsChecked == true ? ScoreSystem.Football : ScoreSystem.Standard;

        // Saving here replaces the same Tiebreakers list the Swiss tab writes, with at most two
        // entries.
        var tbs = new[] { GetTb(CmbTRrTb1), GetTb(CmbTRrTb2) }
            .Where(i => i >= 0).Select(i => (TiebreakerType)i).ToList();
        _t.Tiebreakers = tbs.Count > 0 ? tbs : _t.Tiebreakers;

        _db.SaveChanges();
        AppDialog.Info("Rundenturnier-Einstellungen für dieses Turnier gespeichert.", "Gespeichert");
        DialogResult = true;
    }

    private void BtnSaveKoSettings_Click(object sender, RoutedEventArgs e)
    {
        // BracketSize changes only when a bracket item is selected and its Tag parses as an int.
        if (CmbTKoBracket.SelectedItem is System.Windows.Controls.ComboBoxItem item
            && int.TryParse(item.Tag?.ToString(), out int bs))
        {
            _t.BracketSize = bs;
        }
        _t.ThirdPlaceMatch    = ChkTKoThirdPlace.IsChecked == true;
        _t.KoTieBreakEnabled  = ChkTKoTieBreak.IsChecked == true;
        // An empty box stores 2 as the maximum number of tie-breaks.
        _t.KoMaxTieBreaks     = (int)(NumKoMaxTieBreaks.Value ?? 2);
        _t.PairingMethod      = RbTKoRandom.IsChecked == true ? PairingMethod.Random
            : RbTKoSerpentine.IsChecked == true ? PairingMethod.Serpentine
            : RbTKoManual.IsChecked == true ? PairingMethod.Manual
            : PairingMethod.Dutch;
        _t.FirstRoundColor    = RbTKoColorWhite.IsChecked == true ? FirstRoundColorRule.White
            : RbTKoColorBlack.IsChecked == true ? FirstRoundColorRule.Black
            : FirstRoundColorRule.Random;

        _db.SaveChanges();
        AppDialog.Info("K.O.-Einstellungen für dieses Turnier gespeichert.", "Gespeichert");
        DialogResult = true;
    }

    // ── Sonderaktionen ────────────────────────────────────────────────────

    private void BtnRoundCorrection_Click(object sender, RoutedEventArgs e)
    {
        // Correction is refused while no round has been played.
        if (_t.CurrentRound == 0)
        { AppDialog.Info("Es wurden noch keine Runden gespielt.", "Hinweis"); return; }
        var wnd = new RoundCorrectionWindow(_db) { Owner = this };
        // If the correction window reports NeedsRedraw, this window closes too, still reporting
        // true to its own caller.
        if (wnd.ShowDialog() == true) { DialogResult = true; if (wnd.NeedsRedraw) Close(); }
    }

    private void BtnLateEntry_Click(object sender, RoutedEventArgs e)
    {
        // Passing null opens the player window for a new entry in this tournament.
        var wnd = new PlayerEditWindow(_db, _t, null) { Owner = this };
        if (wnd.ShowDialog() == true)
        { AppDialog.Info("Spieler wurde erfolgreich nachgemeldet.", "Nachmeldung"); DialogResult = true; }
    }

    private void BtnWithdrawToggle_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles the panel; a second press only hides it.
        if (PanelWithdraw.Visibility == Visibility.Visible)
        { PanelWithdraw.Visibility = Visibility.Collapsed; return; }

        // Only players of this tournament who are not withdrawn are listed, ordered by starting
        // rank, and the list is requeried on every open.
        _activePlayers = _db.TournamentPlayers.Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _t.Id && !tp.IsWithdrawn)
            .OrderBy(tp => tp.StartingRank).ToList();
        LstWithdraw.ItemsSource = _activePlayers
            .Select(tp => (string)$"{tp.StartingRank}. {tp.Player.FullName}")
            .ToList();
        LstWithdraw.SelectedIndex = -1;
        PanelWithdraw.Visibility = Visibility.Visible;
    }

    private void BtnWithdrawCancel_Click(object sender, RoutedEventArgs e)
    { PanelWithdraw.Visibility = Visibility.Collapsed; }

    private void BtnWithdrawConfirm_Click(object sender, RoutedEventArgs e)
    {
        // Guards against no selection and an index outside _activePlayers.
        if (LstWithdraw.SelectedIndex < 0 || LstWithdraw.SelectedIndex >= _activePlayers.Count)
        { AppDialog.Warn("Bitte einen Spieler auswählen.", "Auswahl fehlt"); return; }
        var selTp = _activePlayers[LstWithdraw.SelectedIndex];
        if (!AppDialog.Confirm($"Spieler \"{selTp.Player.FullName}\" dauerhaft vom Turnier abmelden?\n\nBisherige Ergebnisse bleiben erhalten.", "Spieler austragen")) return;
        try
        {
            // Absence is cleared along with setting the withdrawal; the player's rows and results
            // stay in the database.
            selTp.IsWithdrawn = true; selTp.IsAbsent = false; _db.SaveChanges();
            AppDialog.Info($"\"{selTp.Player.FullName}\" wurde ausgetragen.", "Fertig");
            PanelWithdraw.Visibility = Visibility.Collapsed; DialogResult = true;
        }
        catch (Exception ex) { AppDialog.Error("Fehler:\n" + ex.Message, "Fehler"); }
    }

    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        if (!AppDialog.Confirm($"Alle Paarungen und Ergebnisse von \"{_t.Name}\" unwiderruflich löschen?\n\nTeilnehmer bleiben erhalten.", "Turnier zurücksetzen")) return;
        try
        {
            // Pairings are matched through rounds belonging to this tournament, then removed
            // together with those rounds in one SaveChanges.
            var alleP = _db.Pairings.Where(p => _db.Rounds.Any(r => r.Id == p.RoundId && r.TournamentId == _t.Id)).ToList();
            _db.Pairings.RemoveRange(alleP);
            _db.Rounds.RemoveRange(_db.Rounds.Where(r => r.TournamentId == _t.Id).ToList());
            // Every participant's scores, histories, tiebreak values, bye and float state are
            // reset, and withdrawn or absent players become active again.
            foreach (var tp in _db.TournamentPlayers.Where(tp => tp.TournamentId == _t.Id))
            {
                tp.Points = 0; tp.ColorHistory = ""; tp.OpponentHistory = "";
                tp.BuchholzFull = 0; tp.BuchholzCut1 = 0; tp.BuchholzCut2 = 0;
                tp.SonnebornBerger = 0; tp.ReceivedBye = false; tp.FloatStatus = FloatStatus.None;
                tp.IsAbsent = false; tp.IsWithdrawn = false;
            }
            // The round counter goes back to 0, which later disables round correction until a
            // round is played.
            _t.CurrentRound = 0; _t.IsFinished = false;
            _db.SaveChanges();
            AppDialog.Info("Turnier zurückgesetzt.", "Fertig");
            // Close follows DialogResult, so the window also ends if it was not shown as a dialog.
            DialogResult = true; Close();
        }
        catch (Exception ex) { AppDialog.Error("Fehler:\n" + ex.Message, "Fehler"); }
    }

    // ── Mannschaft-Einstellungen ──────────────────────────────────────────

    private void RbTeamMode_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while controls are being set up, before the window is loaded;
        // those are ignored.
        if (!IsLoaded) return;
        UpdateTeamModeUi(RbTeamRR.IsChecked == true);
    }

    /// <summary>
    /// Round robin hides the round-count and bye panels and shows the info panel; Swiss does the
    /// reverse.
    /// </summary>
    private void UpdateTeamModeUi(bool isRR)
    {
        BorderTeamRounds.Visibility     = isRR ? Visibility.Collapsed : Visibility.Visible;
        BorderTeamRoundsInfo.Visibility = isRR ? Visibility.Visible   : Visibility.Collapsed;
        BorderTeamBye.Visibility        = isRR ? Visibility.Collapsed : Visibility.Visible;
    }

    private void BtnSaveTeamSettings_Click(object sender, RoutedEventArgs e)
    {
        // In Swiss team mode the round count is checked before any value is set on the tracked
        // entity, so a rejected save leaves nothing behind for a later save.
        if (RbTeamRR.IsChecked != true && (int)(NumTeamRounds.Value ?? 7) < _t.CurrentRound)
        { AppDialog.Warn($"Rundenanzahl kann nicht kleiner als die aktuelle Runde ({_t.CurrentRound}) sein.", "Ungültig"); return; }

        // An empty board-count box stores 4.
        _t.TeamBoardCount  = (int)(NumTeamBoardCount.Value ?? 4);
        _t.TeamIsRoundRobin = RbTeamRR.IsChecked == true;
        // Team seeding has no serpentine option; anything other than random or manual is stored as
        // Dutch.
        _t.PairingMethod   = RbTeamSeedRandom.IsChecked == true ? PairingMethod.Random
            : RbTeamSeedManual.IsChecked == true ? PairingMethod.Manual
            : PairingMethod.Dutch;

        // For Swiss the entered round count and bye value are stored, while for round robin the
        // count is reset to 0 only before any round is played. Otherwise it is left unchanged.
        if (!_t.TeamIsRoundRobin)
        {
            int newRounds = (int)(NumTeamRounds.Value ?? 7);
            _t.TotalRounds = newRounds;
            _t.ByeValue    = RbTeamByeDraw.IsChecked == true ? 0.5 : 1.0;
        }
        else if (_t.CurrentRound == 0)
        {
            _t.TotalRounds = 0;
        }

        _db.SaveChanges();
        AppDialog.Info("Mannschaftseinstellungen gespeichert.", "Gespeichert");
        DialogResult = true;
    }

    /// <summary>
    /// Closes without setting DialogResult, so ShowDialog returns false unless an earlier action
    /// already set it.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
