/*
 * Lets the user set the pairings for one round by hand from a given list of players. Rows live in
 * an observable collection bound to PairingsGrid, and each row receives the player list and that
 * same collection. Changes to any row and to the collection itself trigger RefreshUnpaired, which
 * lists every player not yet placed on either side. Saving checks that each player id occurs at
 * most once across all rows before it fills ResultPairings and sets DialogResult to true. Any
 * failed check leaves the window open and ResultPairings untouched.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pribeno.Core.Models;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

public partial class ManualPairingsWindow : MahApps.Metro.Controls.MetroWindow
{
    /// <summary>
    /// Holds the list passed in, not a copy. It is used both for the unpaired check and as every
    /// row's choice of players.
    /// </summary>
    private readonly List<TournamentPlayer> _players;
    private readonly int _roundNumber;
    private readonly ObservableCollection<ManualPairingRow> _rows = new();

    /// <summary>
    /// Stays an empty list unless a save passes validation. It then holds one (White, Black) tuple
    /// per board in board order, with null for an empty side.
    /// </summary>
    public List<(TournamentPlayer? White, TournamentPlayer? Black)> ResultPairings { get; private set; } = new();

    public ManualPairingsWindow(List<TournamentPlayer> activePlayers, int roundNumber)
    {
        InitializeComponent();
        _players     = activePlayers;
        _roundNumber = roundNumber;
        TxtTitle.Text = $"Runde {roundNumber} – Paarungen manuell festlegen";

        PairingsGrid.ItemsSource = _rows;

        // Starte mit floor(n/2) leeren Zeilen
        int needed = activePlayers.Count / 2;
        // Integer division sets the count: 7 players give 3 empty rows plus the bye row below, 4
        // rows in all; 6 players give 3 rows and no bye row.
        for (int i = 0; i < needed; i++) AddEmptyRow();

        // Ungerade: Freilos vorausfüllen
        if (activePlayers.Count % 2 == 1) AddByeRow();

        // Needed explicitly because the CollectionChanged handler is attached only below, and each
        // row's PropertyChanged handler is attached after its BoardNumber is set. The setup adds
        // therefore trigger no refresh.
        RefreshUnpaired();

        // From here on, every row added or removed updates the unpaired list automatically.
        _rows.CollectionChanged += (_, _) => RefreshUnpaired();
    }

    private void AddEmptyRow()
    {
        // The false flag is what separates a normal row from the row built in AddByeRow, which
        // passes true. The board number is one more than the current count because the row is
        // numbered before it is added.
        var row = new ManualPairingRow(_players, _rows, false)
        {
            BoardNumber = _rows.Count + 1
        };
        // Any property change on the row, such as a player picked for a side, re-evaluates which
        // players remain unpaired.
        row.PropertyChanged += (_, _) => RefreshUnpaired();
        _rows.Add(row);
    }

    private void AddByeRow()
    {
        var row = new ManualPairingRow(_players, _rows, true)
        {
            BoardNumber = _rows.Count + 1
        };
        row.PropertyChanged += (_, _) => RefreshUnpaired();
        _rows.Add(row);
    }

    private void BtnAddPairing_Click(object sender, RoutedEventArgs e)
    {
        AddEmptyRow();
        RefreshUnpaired();
    }

    private void BtnRemovePairing_Click(object sender, RoutedEventArgs e)
    {
        // The remove button sits inside a grid row, so its DataContext is the ManualPairingRow to
        // delete. Other senders are ignored.
        if (sender is Button btn && btn.DataContext is ManualPairingRow row)
        {
            _rows.Remove(row);
            // Keeps boards numbered 1 to n without gaps. For example, removing board 2 of 4 turns
            // the former boards 3 and 4 into 2 and 3.
            RenumberBoards();
            RefreshUnpaired();
        }
    }

    private void RenumberBoards()
    {
        for (int i = 0; i < _rows.Count; i++)
            _rows[i].BoardNumber = i + 1;
    }

    private void RefreshUnpaired()
    {
        // Collects the Id of every player placed on either side of any row. Empty sides are
        // skipped.
        var paired = new HashSet<int>();
        foreach (var row in _rows)
        {
            if (row.WhiteEntry?.Player != null) paired.Add(row.WhiteEntry.Player.Id);
            if (row.BlackEntry?.Player != null) paired.Add(row.BlackEntry.Player.Id);
        }

        // Matches on Id rather than on object identity, so entries and list items only need to
        // share the same Id.
        var unpaired = _players.Where(p => !paired.Contains(p.Id))
                               .Select(p => p.Player.FullName)
                               .ToList();

        TxtUnpaired.Text = unpaired.Count == 0
            ? "Alle Spieler gepaart ✓"
            : string.Join(", ", unpaired);
        TxtUnpaired.Foreground = unpaired.Count == 0
            ? Brushes.Green
            : Brushes.OrangeRed;
    }

    /// <summary>
    /// Checks the rows in board order and stops at the first duplicate, with a warning. The dialog
    /// then stays open so the user can correct it.
    /// </summary>
    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Validierung: Jeder Spieler nur einmal
        var paired = new HashSet<int>();
        foreach (var row in _rows)
        {
            if (row.WhiteEntry?.Player != null)
            {
                // HashSet.Add returns false when the Id was already added by an earlier side or
                // row. For example, a player placed as White on board 1 and again on board 3 is
                // rejected at board 3.
                if (!paired.Add(row.WhiteEntry.Player.Id))
                {
                    AppDialog.Warn($"Spieler '{row.WhiteEntry.Display}' wurde mehrfach als Weiß eingetragen.", "Doppelte Paarung");
                    return;
                }
            }
            if (row.BlackEntry?.Player != null)
            {
                if (!paired.Add(row.BlackEntry.Player.Id))
                {
                    AppDialog.Warn($"Spieler '{row.BlackEntry.Display}' wurde mehrfach eingetragen.", "Doppelte Paarung");
                    return;
                }
            }
            // Kein Spieler gleichzeitig Weiß und Schwarz
            if (row.WhiteEntry?.Player != null && row.BlackEntry?.Player != null)
            {
                if (row.WhiteEntry.Player.Id == row.BlackEntry.Player.Id)
                {
                    AppDialog.Warn($"Brett {row.BoardNumber}: Weiß und Schwarz sind identisch.", "Ungültige Paarung");
                    return;
                }
            }
        }

        // Empty sides produce null in the tuple, so a board with only one player keeps its place
        // in the result.
        ResultPairings = _rows.Select(r => (r.WhiteEntry?.Player, r.BlackEntry?.Player)).ToList();
        // Setting DialogResult to true marks the save as accepted for the code that opened the
        // window.
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Marks the dialog as cancelled. ResultPairings keeps whatever it held before, which is
        // the empty list unless a save already succeeded.
        DialogResult = false;
        Close();
    }
}
