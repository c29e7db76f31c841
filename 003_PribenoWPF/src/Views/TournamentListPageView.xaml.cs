/*
 * Lists tournament database files from the default directory, newest first. Each file's first
 * tournament becomes a TournamentListEntry with localized mode and status labels, a player count
 * and round progress. The full list is cached in _allEntries, and the text filter builds the
 * grid's source from that cache without reopening any file. The page opens nothing itself:
 * opening, creating and joining are raised as events for a host to handle. Deleting selected
 * files, including their SQLite side files, is done here after the user confirms.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;
using System.Diagnostics;

namespace Pribeno.WPF.Views;

public class TournamentListEntry : System.ComponentModel.INotifyPropertyChanged
{
    public int    Number         { get; init; }
    public string FilePath       { get; init; } = "";
    public string Name           { get; init; } = "";
    public DateTime StartDate    { get; init; }
    public string DateDisplay    => StartDate.ToString("dd.MM.yyyy");
    public string Mode           { get; init; } = "";
    public int    PlayerCount    { get; init; }
    public string RoundInfo      { get; init; } = "";
    public string Status         { get; init; } = "";
    public int    StatusKind     { get; init; }   // 0=offen,1=laufend,2=beendet
    public string RatingLabel    { get; init; } = "";

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A new brush is created on every read. Each status kind has one fixed color, and any value
    /// other than 1 or 2 gets the third.
    /// </summary>
    public Brush StatusBrush => StatusKind switch
    {
        2 => new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 151, 30)),
        1 => new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 211, 153)),
        _ => new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 107, 107)),
    };
}

public partial class TournamentListPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Carries a file path, which comes from a grid double-click or from the open dialog.
    /// </summary>
    public event Action<string>? OpenRequested;
    public event Action? NewRequested;

    public event Action? JoinRequested;

    /// <summary>
    /// Holds every loaded entry regardless of the filter; select-all and deletion work on this
    /// list, not only on the visible rows.
    /// </summary>
    private System.Collections.Generic.List<TournamentListEntry> _allEntries = new();

    public TournamentListPage()
    {
        InitializeComponent();
        // Loaded fires each time the control enters the visual tree, so the list is re-read
        // whenever the page is shown again, using the current search text.
        Loaded += (_, _) => Refresh();
    }

    public void Refresh() => LoadTournaments(TxtSearch.Text);

    /// <summary>
    /// _allEntries is replaced as a whole, so any selection made earlier is lost on each reload.
    /// </summary>
    private void LoadTournaments(string? filter = null)
    {
        var dir = DatabaseFactory.DefaultDirectory;
        _allEntries = new();

        if (Directory.Exists(dir))
        {
            // The counter only advances for files that produce an entry, so skipped or failing
            // files leave no gaps. Numbers are assigned before filtering, so a filtered view keeps
            // the original numbers.
            int number = 1;
            // Files are sorted by last write time, newest first, and the player database file is
            // skipped by name regardless of case.
            foreach (var file in Directory.GetFiles(dir, "*.sfdb")
                                          .OrderByDescending(File.GetLastWriteTime)
                                          .Where(f => !Path.GetFileName(f)
                                              .Equals("Spielerdatenbank.sfdb", StringComparison.OrdinalIgnoreCase)))
            {
                // Exceptions are caught per file, so the loop goes on with the next file and one
                // bad file cannot empty the whole list.
                try
                {
                    Tournament? t;
                    // The continue below still disposes the database before the next file is
                    // opened.
                    using (var db = DatabaseFactory.Open(file))
                    {
                        // Only the first tournament in a file is listed.
                        t = db.Tournaments.FirstOrDefault();
                        if (t is null) continue;
                        int playerCount = db.TournamentPlayers.Count(tp => tp.TournamentId == t.Id);

                        int statusKind;
                        string status;
                        // Finished takes precedence over round progress, and an unfinished
                        // tournament with CurrentRound 0 counts as not started.
                        if (t.IsFinished) { statusKind = 2; status = LocalizationManager.T("TList_Status_Finished"); }
                        else if (t.CurrentRound > 0) { statusKind = 1; status = LocalizationManager.T("TList_Status_Running"); }
                        else { statusKind = 0; status = LocalizationManager.T("TList_Status_NotStarted"); }

                        // Modes not listed here fall back to the enum name, without localization.
                        var modeLabel = t.Mode switch
                        {
                            TournamentMode.Swiss => LocalizationManager.T("TSet_Mode_Swiss"),
                            TournamentMode.RoundRobin => t.IsDoubleRoundRobin ? LocalizationManager.T("TList_Mode_RoundRobinDouble") : LocalizationManager.T("TSet_Mode_RoundRobin"),
                            TournamentMode.Knockout => LocalizationManager.T("TSet_Mode_Knockout"),
                            _ => t.Mode.ToString()
                        };
                        // Any rating system other than Fide or Both is labelled DWZ.
                        var ratingLabel = t.RatingSystem switch
                        {
                            RatingSystem.Fide => "ELO",
                            RatingSystem.Both => "DWZ+ELO",
                            _ => "DWZ",
                        };

                        // Example: round 3 of 7 gives RoundInfo "3 / 7".
                        _allEntries.Add(new TournamentListEntry
                        {
                            Number       = number++,
                            FilePath     = file,
                            Name         = t.Name,
                            StartDate    = t.StartDate,
                            Mode         = modeLabel,
                            PlayerCount  = playerCount,
                            RoundInfo    = $"{t.CurrentRound} / {t.TotalRounds}",
                            Status       = status,
                            StatusKind   = statusKind,
                            RatingLabel  = ratingLabel,
                        });
                    }
                }
                catch { /* unlesbare oder nicht passende Datei ignorieren */ }
            }
        }

        // The filter also runs when the directory is missing, which binds an empty grid.
        ApplyFilter(filter);
    }

    private void ApplyFilter(string? filter)
    {
        // A blank filter reuses the cached list. Otherwise the entry's name, mode or status label
        // must contain the filter, ignoring case, so "cup" matches "Winter Cup".
        var filtered = string.IsNullOrWhiteSpace(filter)
            ? _allEntries
            : _allEntries.Where(e =>
                e.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                e.Mode.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                e.Status.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

        // A fresh collection is bound each time, so the grid shows a snapshot and later changes to
        // _allEntries need another ApplyFilter call.
        TournamentGrid.ItemsSource = new ObservableCollection<TournamentListEntry>(filtered);
    }

    private void TournamentGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

    private void ChkSelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        bool check = cb.IsChecked == true;
        // This also selects or clears entries hidden by the current filter.
        foreach (var entry in _allEntries) entry.IsSelected = check;
    }

    private void TournamentGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Checkbox-Klicks sollen nicht öffnen.
        if (e.OriginalSource is DependencyObject src && FindAncestor<CheckBox>(src) is not null) return;
        // Walking up from the clicked element makes a double-click anywhere inside a row resolve
        // to that row; clicks outside any row do nothing.
        if (e.OriginalSource is DependencyObject dep)
        {
            var row = FindAncestor<DataGridRow>(dep);
            if (row?.Item is TournamentListEntry entry)
                OpenRequested?.Invoke(entry.FilePath);
        }
    }

    /// <summary>
    /// Climbs the visual tree from the given element, returning the element itself if it already
    /// matches, or null once the root is passed.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T t) return t;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void BtnNewTournament_Click(object sender, RoutedEventArgs e) => NewRequested?.Invoke();

    private void BtnJoinSync_Click(object sender, RoutedEventArgs e) => JoinRequested?.Invoke();

    private void BtnNew_Click(object sender, RoutedEventArgs e) => NewRequested?.Invoke();

    private void BtnOpen_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title  = LocalizationManager.T("TList_Open_Title"),
            Filter = LocalizationManager.T("TList_Open_Filter"),
            InitialDirectory = DatabaseFactory.DefaultDirectory
        };
        // ShowDialog returns a nullable bool, and only an explicit true opens the file, so
        // cancelling or closing does nothing.
        if (dlg.ShowDialog() == true)
            OpenRequested?.Invoke(dlg.FileName);
    }

    private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var dir = DatabaseFactory.DefaultDirectory;
        // Creating the directory first gives the shell an existing folder even before any
        // tournament has been saved; this does nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        // UseShellExecute hands the folder path to the shell, which opens it in the default file
        // browser.
        Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
    }

    private void BtnDeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        // Selection is read from all loaded entries, so selected rows hidden by the filter are
        // deleted too.
        var selected = _allEntries.Where(p => p.IsSelected).ToList();
        if (selected.Count == 0)
        {
            AppDialog.Info(LocalizationManager.T("TList_Del_NoneInfo"), LocalizationManager.T("TList_Title_Note"));
            return;
        }

        string list = string.Join("\n", selected.Select(r => $"  • {r.Name}  ({Path.GetFileName(r.FilePath)})"));
        // One file gets a singular heading; more than one gets a format that includes the count.
        string head = selected.Count == 1
            ? LocalizationManager.T("TList_Del_HeadOne")
            : string.Format(LocalizationManager.T("TList_Del_HeadManyFmt"), selected.Count);
        if (!AppDialog.Confirm(string.Format(LocalizationManager.T("TList_Del_ConfirmFmt"), head, list), LocalizationManager.T("TList_Del_Title")))
            return;

        int deleted = 0;
        var failed = new List<string>();

        // Leert die SQLite-Verbindungspools, damit die Dateien nicht mehr gesperrt sind.
        SqliteConnection.ClearAllPools();
        // Collecting and then waiting for finalizers lets unreferenced connection objects close
        // their file handles before any deletion is tried.
        GC.Collect();
        GC.WaitForPendingFinalizers();

        foreach (var row in selected)
        {
            try
            {
                // If this throws, the -wal and -shm files are left in place and the row is counted
                // as failed.
                File.Delete(row.FilePath);

                // SQLite keeps its write-ahead log and shared-memory files beside the database
                // under these suffixes.
                var wal = row.FilePath + "-wal";
                var shm = row.FilePath + "-shm";
                if (File.Exists(wal)) File.Delete(wal);
                if (File.Exists(shm)) File.Delete(shm);

                // A row is counted only after the main file and any existing side files are gone.
                deleted++;
            }
            catch (Exception ex)
            {
                failed.Add($"{row.Name}: {ex.Message}");
            }
        }

        // The list is reloaded before any report, so the grid already shows what was removed, even
        // after a partial failure.
        Refresh();

        // Success shows no message; only failures are reported, with the number deleted and one
        // line per failed row.
        if (failed.Count > 0)
            AppDialog.Warn(
                string.Format(LocalizationManager.T("TList_Del_PartialFmt"), deleted, string.Join("\n", failed)),
                LocalizationManager.T("TList_Del_PartialTitle"));
    }

    /// <summary>
    /// Filters the cached entries on every keystroke without touching the files.
    /// </summary>
    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        => ApplyFilter(TxtSearch.Text);
}
