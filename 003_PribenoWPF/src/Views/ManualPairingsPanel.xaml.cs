using Pribeno.Core.Models;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Pribeno.WPF.Views;

public partial class ManualPairingsPanel : System.Windows.Controls.UserControl
{
    private List<TournamentPlayer> _players = new();
    private readonly ObservableCollection<ManualPairingRow> _rows = new();
    private int _roundNumber;

    public event EventHandler<IReadOnlyList<(TournamentPlayer White, TournamentPlayer? Black)>>? Applied;
    public event EventHandler? Cancelled;

    public ManualPairingsPanel()
    {
        InitializeComponent();
        PairingsItems.ItemsSource = _rows;
    }

    public void Begin(List<TournamentPlayer> activePlayers, int roundNumber)
    {
        foreach (var old in _rows) old.SelectionChanged -= OnRowSelectionChanged;
        _rows.Clear();
        _players = activePlayers;
        _roundNumber = roundNumber;
        TxtEyebrow.Text = string.Format(LocalizationManager.T("MPW_EyebrowFmt"), roundNumber);

        var rowsNeeded = activePlayers.Count / 2;
        for (int i = 0; i < rowsNeeded; i++) AddRow(false);
        if (activePlayers.Count % 2 == 1)
            AddRow(true); // ungerade: eine freie Zeile mit Freilos

        RebuildAllOptions();
        UpdateStats();
    }

    private void AddRow(bool isBye)
    {
        var row = new ManualPairingRow(isBye) { BoardNumber = _rows.Count + 1 };
        row.SelectionChanged += OnRowSelectionChanged;
        _rows.Add(row);
    }

    private bool _rebuilding;
    private bool _rebuildQueued;

    private void OnRowSelectionChanged()
    {
        UpdateStats();
        // Die ComboBox ändert ihre Auswahl noch im selben Zyklus; darum die
        // Optionslisten erst danach neu berechnen.
        ScheduleRebuild();
    }

    /// <summary>Spieler-Wahl: eine freie Zeile dazu (Add-Button bleibt jederzeit verfügbar).</summary>
    private void BtnAddPairing_Click(object sender, RoutedEventArgs e)
    {
        AddRow(false);
        RebuildAllOptions();
        UpdateStats();
    }

    private void UpdateStats()
    {
        var total = _players.Count;
        var placed = new HashSet<int>();
        int seated = 0;
        foreach (var r in _rows)
        {
            bool hasW = r.WhiteEntry?.Player != null;
            bool hasB = r.BlackEntry?.Player != null;
            if (hasW) placed.Add(r.WhiteEntry!.Player!.Id);
            if (hasB) placed.Add(r.BlackEntry!.Player!.Id);
            if (hasW && (hasB || r.IsBye)) seated++;
        }
        TxtRemaining.Text = (total - placed.Count).ToString();
        TxtTotal.Text = $"/ {total}";
        TxtSeated.Text = seated.ToString();
        TxtBoardCount.Text = string.Format(LocalizationManager.T("MPW_SeatedFmt"), _rows.Count);
    }

    private void BtnRemovePairing_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: ManualPairingRow row })
        {
            row.SelectionChanged -= OnRowSelectionChanged;
            _rows.Remove(row);
            RenumberBoards();
            RebuildAllOptions();
            UpdateStats();
        }
    }

    private void RenumberBoards()
    {
        for (int i = 0; i < _rows.Count; i++) _rows[i].BoardNumber = i + 1;
    }

    /// <summary>Im Hintergrund neu aufbauen (entkoppelt die ComboBox,
    /// deren eigenes Editieren im selben Zyklus Dropdown-Liste + Pop-up schließt).</summary>
    private void ScheduleRebuild()
    {
        if (_rebuildQueued) return;
        _rebuildQueued = true;
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => { _rebuildQueued = false; RebuildAllOptions(); }));
    }

    /// <summary>
    /// Minimale Optionslisten pro Zeile: nur freie Spieler (und der in dieser Zeile
    /// gewählte Spieler). Die Listen werden inkrementell synchronisiert, damit eine
    /// geöffnete Liste einer anderen Zeile nicht zurückgesetzt wird.
    /// </summary>
    private void RebuildAllOptions()
    {
        if (_rebuilding) return;
        _rebuilding = true;
        try
        {
            var usedGlobally = new HashSet<int>();
            foreach (var r in _rows)
            {
                if (r.WhiteEntry?.Player != null) usedGlobally.Add(r.WhiteEntry.Player.Id);
                if (r.BlackEntry?.Player != null) usedGlobally.Add(r.BlackEntry.Player.Id);
            }

            foreach (var r in _rows)
            {
                int? wId = r.WhiteEntry?.Player?.Id;
                int? bId = r.BlackEntry?.Player?.Id;
                // Weiß-Auswahl: alle freien Spieler außer dem Schwarz-Spieler dieser
                // Zeile; der eigene gewählte Spieler bleibt enthalten.
                SyncOptions(r.WhiteOptions, BuildDesired(usedGlobally, exclude: bId, except: r.WhiteEntry));
                if (r.IsBye)
                {
                    // Freilos-Zeile: Schwarz immer auf „Freilos" gesperrt.
                    SyncOptions(r.BlackOptions, new List<PlayerEntry> { PlayerEntry.Bye });
                }
                else
                {
                    SyncOptions(r.BlackOptions, BuildDesired(usedGlobally, exclude: wId, except: r.BlackEntry));
                }
            }
        }
        finally { _rebuilding = false; }
    }

    /// <summary>Soll-Liste: Leerfeld + alle freien Spieler (einmal, in Turnierreihenfolge);
    /// bei Paaren/Freiloszeile darf der Partnerspieler NICHT erneut auswählbar sein.
    /// Ausnahme: der in dieser Zeile gewählte Spieler (sonst wäre die Auswahl nach
    /// der nächsten Änderung weg).</summary>
    private List<PlayerEntry> BuildDesired(HashSet<int> usedGlobally, int? exclude, PlayerEntry? except)
    {
        var desired = new List<PlayerEntry> { PlayerEntry.Empty };
        int? ownId = except?.Player?.Id;

        // Freilos-Paring (Schwarz) hat keinen Partner: Weiß-Eingabe zeigt ALLE freien Spieler.
        var list = exclude.HasValue
            ? _players.Where(p => p.Id != exclude.Value
                                  && (!usedGlobally.Contains(p.Id) || p.Id == ownId))
            : _players.Where(p => !usedGlobally.Contains(p.Id) || p.Id == ownId);

        foreach (var p in list)
            desired.Add(new PlayerEntry(p));

        // Gewählter Spieler fehlt → einfügen
        if (except?.Player != null
            && !desired.Any(d => d.Player?.Id == except.Player.Id))
            desired.Insert(1, except);

        return desired;
    }

    /// <summary>Minimal-invasiv: entfernt/verschiebt/ergänzt, sodass
    /// offene ComboBoxen und andere Referenzen keinen Reset erleben.</summary>
    private static void SyncOptions(ObservableCollection<PlayerEntry> current,
                                    List<PlayerEntry> desired)
    {
        // 1) Überflüssige entfernen
        for (int i = current.Count - 1; i >= 0; i--)
            if (!desired.Any(d => Equals(d, current[i]))) current.RemoveAt(i);

        // 2) Reihenfolge angleichen
        for (int i = 0; i < desired.Count; i++)
        {
            if (i < current.Count && Equals(current[i], desired[i])) continue;

            int found = -1;
            for (int j = i; j < current.Count; j++)
                if (Equals(current[j], desired[i])) { found = j; break; }

            if (found >= 0)
                current.Move(found, i);
            else
                current.Insert(i, desired[i]);
        }

        // 3) Reste weg
        while (current.Count > desired.Count) current.RemoveAt(current.Count - 1);
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Validierung: jedes Brett mit Weiß, kein Duplikat, kein Spieler gegen sich selbst
        var seen = new HashSet<int>();
        foreach (var r in _rows)
        {
            if (r.WhiteEntry?.Player == null)
            { AppDialog.Warn(string.Format(LocalizationManager.T("MPW_NoWhite_Fmt"), r.BoardNumber), LocalizationManager.T("MPW_Invalid_Title")); return; }
            if (r.WhiteEntry?.Player != null && !seen.Add(r.WhiteEntry.Player!.Id))
            { AppDialog.Warn(string.Format(LocalizationManager.T("MPW_Dup_AnyFmt"), r.WhiteEntry.Display), LocalizationManager.T("MPW_Dup_Title")); return; }
            if (r.BlackEntry?.Player != null && !seen.Add(r.BlackEntry.Player!.Id))
            { AppDialog.Warn(string.Format(LocalizationManager.T("MPW_Dup_AnyFmt"), r.BlackEntry.Display), LocalizationManager.T("MPW_Dup_Title")); return; }

            if (r.WhiteEntry?.Player != null && r.BlackEntry?.Player != null
                && r.WhiteEntry.Player!.Id == r.BlackEntry.Player!.Id)
            { AppDialog.Warn(string.Format(LocalizationManager.T("MPW_Same_Fmt"), r.BoardNumber), LocalizationManager.T("MPW_Invalid_Title")); return; }
        }

        var pairs = _rows
            .Select(r => (r.WhiteEntry?.Player!, r.BlackEntry?.Player))
            .ToList();

        Applied?.Invoke(this, pairs);
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Cancelled?.Invoke(this, EventArgs.Empty);
    private void BtnClose_Click(object sender, RoutedEventArgs e)  => Cancelled?.Invoke(this, EventArgs.Empty);
}

/// <summary>Zeilenmodell: Brett, Weiß-Auswahl, Schwarz-Auswahl, Freilos-Flag und die
/// pro Zeile GESOLLTEN Optionslisten (eigene ObservableCollection je ComboBox: nur
/// freie Spieler+Leerfeld, bzw. bei Freilos-Paringen (Schwarz) nur „Freilos" – ohne
/// Geister-Einträge). Die Listen werden inkrementell synchronisiert, ohne offene
/// ComboBoxen zurückzusetzen.</summary>
public class ManualPairingRow : System.ComponentModel.INotifyPropertyChanged
{
    public ManualPairingRow(bool isBye)
    {
        IsBye = isBye;
        if (isBye)
        {
            _black = PlayerEntry.Bye;
            BlackOptions.Add(PlayerEntry.Bye);
        }
    }

    public bool IsBye { get; }

    private int _board;
    public int BoardNumber { get => _board; set { if (_board == value) return; _board = value; OnPropertyChanged(nameof(BoardNumber)); } }

    private PlayerEntry? _white;
    public PlayerEntry? WhiteEntry { get => _white; set { if (Equals(_white, value)) return; _white = value; OnPropertyChanged(nameof(WhiteEntry)); SelectionChanged?.Invoke(); } }

    private PlayerEntry? _black;
    public PlayerEntry? BlackEntry { get => _black; set { if (Equals(_black, value)) return; _black = value; OnPropertyChanged(nameof(BlackEntry)); SelectionChanged?.Invoke(); } }

    /// <summary>Gesollter Inhalt der Weiß-ComboBox.</summary>
    public ObservableCollection<PlayerEntry> WhiteOptions { get; } = new();

    /// <summary>Gesollter Inhalt der Schwarz-ComboBox (bei Freilos-Paringen (Schwarz):
    /// nur „Freilos").</summary>
    public ObservableCollection<PlayerEntry> BlackOptions { get; } = new();

    public event Action? SelectionChanged;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

/// <summary>Eintrag einer ComboBox: Leerfeld „–", Freilos oder ein konkreter Spieler
/// (DWZ wird im Text mitgeführt).</summary>
public class PlayerEntry
{
    public TournamentPlayer? Player { get; init; }

    private int _kind; // 0 = Spieler (Player), 1 = leer, 2 = Bye
    public static readonly PlayerEntry Empty = new() { _kind = 1 };
    public static readonly PlayerEntry Bye = new() { _kind = 2 };

    public string Display => _kind switch
    {
        1 => LocalizationManager.T("MPW_Empty"),
        2 => LocalizationManager.T("Common_Bye"),
        _ => _display
    };

    private string _display = string.Empty;

    public PlayerEntry() { }

    public PlayerEntry(TournamentPlayer tp)
    {
        Player = tp;
        _display = tp.Player.FullName + (tp.RatingAtStart.HasValue ? $"  ({tp.RatingAtStart})" : "");
    }

    // Strukturierte Darstellung für die vereinheitlichte Personen-ComboBox.
    public bool HasTitle => !string.IsNullOrWhiteSpace(Player?.Player?.Title);
    public string TitleText => Player?.Player?.Title ?? string.Empty;
    public string NameText => Player == null ? Display : Player.Player!.FullName;
    public string SubText
    {
        get
        {
            if (Player?.Player == null) return string.Empty;
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(Player.Player.Club)) parts.Add(Player.Player.Club);
            if (Player.RatingAtStart is > 0 and var r) parts.Add($"DWZ {r}");
            parts.Add(string.Format(LocalizationManager.T("Common_PointsFmt"), Player.Points.ToString("0.#")));
            return string.Join("  ·  ", parts);
        }
    }
    public bool HasSub => SubText.Length > 0;

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(this, obj)) return true;
        if (obj is not PlayerEntry o) return false;
        if (Player == null || o.Player == null) return false;
        return Player.Id == o.Player.Id;
    }

    public override int GetHashCode() => Player?.Id ?? 0;
}
