using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Pribeno.Data;
using Pribeno.WPF.Localization;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.WPF.Services;
using Pribeno.Core.Licensing;

namespace Pribeno.WPF.Views;

public partial class StandingsPage : UserControl
{
    private readonly AppDbContext _db;
    private readonly Tournament _tournament;
    private System.Windows.Controls.Primitives.DataGridColumnHeader? _hoveredHeader;
    private Brush? _origHeaderBg;
    private Brush? _origHeaderFg;
    private DataGridColumn? _hoveredColumn;
    private DataGridRow? _hoveredRow;
    private readonly List<DataGridCell> _highlightedCells = new();
    private readonly HashSet<DataGridColumn> _playerColumns = new();

    public StandingsPage(AppDbContext db)
    {
        InitializeComponent();
        _db = db;
        _tournament = db.Tournaments.First();

        bool isRR = _tournament.Mode == TournamentMode.RoundRobin;
        TabCross.Visibility = isRR ? Visibility.Visible : Visibility.Collapsed;

        // KO: hide all tiebreakers, show the bracket status, and hide PDF/Print export.
        if (_tournament.Mode == TournamentMode.Knockout)
        {
            ColPoints.Visibility = ColBz1.Visibility = Visibility.Collapsed;
            ColKoStatus.Visibility = Visibility.Visible;
            BtnExportStandings.Visibility = BtnPrint.Visibility = Visibility.Collapsed;
        }

        Loaded += (_, _) => {
            if (!isRR)
            {
                var tabPanel = FindVisualChild<System.Windows.Controls.Primitives.TabPanel>(StandingsTabs);
                if (tabPanel != null) tabPanel.Visibility = Visibility.Collapsed;
            }
        };

        LoadStandings();
    }

    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null) return null;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T t) return t;
            var res = FindVisualChild<T>(child);
            if (res != null) return res;
        }
        return null;
    }

    public void Refresh()
    {
        _db.Entry(_tournament).Reload();
        LoadStandings();
    }

    public void RefreshFromExternalChange()
    {
        LoadStandings();
    }

    private void LoadStandings()
    {
        if (_tournament.Mode == TournamentMode.Knockout)
        {
            LoadKoStandings();
            return;
        }

        TxtStandingsHeader.Text = _tournament.CurrentRound == 0
            ? LocalizationManager.T("St_NotStarted")
            : string.Format(LocalizationManager.T("St_RoundLabel"), _tournament.CurrentRound);

        var players = _db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _tournament.Id && !tp.IsWithdrawn)
            .ToList();

        _db.Entry(_tournament).Collection(t => t.Rounds).Query().Include(r => r.Pairings).Load();

        var sorted = new TournamentService().GetStandings(_tournament, players);
        var rows = sorted.Select((tp, i) => new StandingRow(tp, i + 1)).ToList();
        StandingsGrid.ItemsSource = new ObservableCollection<StandingRow>(rows);

        if (sorted.Count >= 1 && _tournament.CurrentRound > 0)
        {
            PodiumPanel.Visibility = Visibility.Visible;
            TxtPodium1Name.Text   = rows.Count >= 1 ? rows[0].FullName : "–";
            TxtPodium1Points.Text = rows.Count >= 1 ? rows[0].Points  : "–";
            TxtPodium1Sub.Text    = rows.Count >= 1 ? string.Format(LocalizationManager.T("St_Footnote_Bh1"), rows[0].BuchholzCut1) : "";
            TxtPodium2Name.Text   = rows.Count >= 2 ? rows[1].FullName : "–";
            TxtPodium2Points.Text = rows.Count >= 2 ? rows[1].Points  : "–";
            TxtPodium3Name.Text   = rows.Count >= 3 ? rows[2].FullName : "–";
            TxtPodium3Points.Text = rows.Count >= 3 ? rows[2].Points  : "–";
        }
        else
        {
            PodiumPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Knockout-Standings: Reihenfolge nach Bracket-Ergebnis - wer wo ausgeschieden
    /// ist, wird aus den bisherigen KO-Partien berechnet.</summary>
    private void LoadKoStandings()
    {
        TxtStandingsHeader.Text = _tournament.CurrentRound == 0
            ? LocalizationManager.T("St_NotStarted")
            : string.Format(LocalizationManager.T("St_RoundLabel"), _tournament.CurrentRound);

        var players = _db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _tournament.Id)
            .ToList();

        var allRounds = _db.Rounds
            .Include(r => r.Pairings)
            .Where(r => r.TournamentId == _tournament.Id)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        // "Out in round n" fuer jede(n) ausgeschiedene(n) Spieler(in): die erste verlorene
        // KO-Partie bestimmt die Runde des Ausscheidens.
        var outRound = new Dictionary<int, int>();
        foreach (var r in allRounds)
            foreach (var p in r.Pairings)
            {
                var loserId = p.Result switch
                {
                    GameResult.WhiteWins or GameResult.WhiteWinsForfeit => p.BlackPlayerId,
                    GameResult.BlackWins or GameResult.BlackWinsForfeit => p.WhitePlayerId,
                    _ => null
                };
                if (loserId is int lid && !outRound.ContainsKey(lid))
                    outRound[lid] = r.RoundNumber;
            }

        TournamentPlayer? champion = null, runnerUp = null, thirdPlace = null;
        var latest = allRounds.FirstOrDefault(r => r.RoundNumber == _tournament.TotalRounds);
        if (latest != null)
        {
            var engine = new Pribeno.Core.Engines.KnockoutEngine();
            var latestPairings = latest.Pairings.ToList();
            champion = engine.GetChampion(latestPairings, players);
            if (_tournament.ThirdPlaceMatch)
                thirdPlace = engine.GetThirdPlaceWinner(latestPairings, players);

            var final = latestPairings.OrderBy(p => p.BoardNumber).FirstOrDefault();
            if (champion != null && final != null)
                runnerUp = final.WhitePlayerId == champion.Id
                    ? players.FirstOrDefault(x => x.Id == final.BlackPlayerId)
                    : players.FirstOrDefault(x => x.Id == final.WhitePlayerId);
        }

        var sorted = players
            .OrderBy(tp => tp.Id == champion?.Id ? 0
                : tp.Id == runnerUp?.Id ? 1
                : tp.Id == thirdPlace?.Id ? 2
                : outRound.ContainsKey(tp.Id) ? 4 : 3)
            .ThenByDescending(tp => outRound.TryGetValue(tp.Id, out var r) ? r : 0)
            .ThenBy(tp => tp.Player.FullName)
            .ToList();

        string KoStatus(TournamentPlayer tp) => tp.Id == champion?.Id ? LocalizationManager.T("St_Ko_Winner")
            : tp.Id == runnerUp?.Id ? LocalizationManager.T("St_Ko_RunnerUp")
            : tp.Id == thirdPlace?.Id ? LocalizationManager.T("St_Ko_Third")
            : outRound.TryGetValue(tp.Id, out var r) ? string.Format(LocalizationManager.T("St_Ko_OutFmt"), r)
            : LocalizationManager.T("St_Ko_Active");

        var rows = sorted.Select((tp, i) => new StandingRow(tp, i + 1) { KoStatus = KoStatus(tp) }).ToList();
        StandingsGrid.ItemsSource = new ObservableCollection<StandingRow>(rows);

        if (champion != null)
        {
            PodiumPanel.Visibility = Visibility.Visible;
            TxtPodium1Name.Text = champion.Player.FullName;
            // Language-agnostic trophy label instead of points
            TxtPodium1Points.Text = "🏆";
            TxtPodium1Sub.Text = "";
            TxtPodium2Name.Text = runnerUp?.Player.FullName ?? "–";
            TxtPodium2Points.Text = "";
            TxtPodium3Name.Text = thirdPlace?.Player.FullName ?? "–";
            TxtPodium3Points.Text = "";
        }
        else
        {
            PodiumPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void LoadCrossTable()
    {
        CrossGrid.Columns.Clear();
        if (_tournament.CurrentRound == 0) { CrossGrid.ItemsSource = null; return; }

        var players = _db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _tournament.Id && !tp.IsWithdrawn)
            .OrderByDescending(tp => tp.Points)
            .ThenByDescending(tp => tp.BuchholzCut1)
            .ThenBy(tp => tp.StartingRank)
            .ToList();

        var allGames = _db.Rounds
            .Include(r => r.Pairings)
            .Where(r => r.TournamentId == _tournament.Id)
            .SelectMany(r => r.Pairings)
            .Where(p => p.Result != GameResult.Ongoing && p.Result != GameResult.Bye && p.Result != GameResult.HalfPointBye)
            .ToList();

        // Dict: (whiteId, blackId) → result
        var results = new Dictionary<(int, int), GameResult>();
        foreach (var g in allGames)
            if (g.WhitePlayerId.HasValue && g.BlackPlayerId.HasValue)
                results[(g.WhitePlayerId.Value, g.BlackPlayerId.Value)] = g.Result;

        int n = players.Count;
        var rows = new List<CrossTableRow>();

        for (int i = 0; i < n; i++)
        {
            var tp = players[i];
            var row = new CrossTableRow { Place = i + 1, Name = tp.Player.FullName, Points = tp.Points.ToString("0.0") };

            for (int j = 0; j < n; j++)
            {
                if (i == j) { row.Cells.Add("×"); continue; }

                var opponent = players[j];
                string cell = "–";

                if (results.TryGetValue((tp.Id, opponent.Id), out var r))
                    cell = r.WhiteScore().ToString("0.#");
                else if (results.TryGetValue((opponent.Id, tp.Id), out var r2))
                    cell = r2.BlackScore().ToString("0.#");

                row.Cells.Add(cell);
            }
            rows.Add(row);
        }

        // Spalten
        CrossGrid.Columns.Add(new DataGridTextColumn
            { Header = LocalizationManager.T("St_Cross_Place"), Binding = new System.Windows.Data.Binding("Place"), Width = new DataGridLength(40), ElementStyle = AlignStyle(TextAlignment.Center) });
        CrossGrid.Columns.Add(new DataGridTextColumn
            { Header = LocalizationManager.T("St_Cross_Name"), Binding = new System.Windows.Data.Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), ElementStyle = AlignStyle(TextAlignment.Left) });

        _playerColumns.Clear();
        for (int i = 0; i < n; i++)
        {
            var col = new DataGridTextColumn
            {
                Header = (i + 1).ToString(),
                Binding = new System.Windows.Data.Binding($"Cells[{i}]"),
                Width = new DataGridLength(42),
                ElementStyle = AlignStyle(TextAlignment.Center)
            };
            CrossGrid.Columns.Add(col);
            _playerColumns.Add(col);
        }
        CrossGrid.Columns.Add(new DataGridTextColumn
            { Header = LocalizationManager.T("St_Cross_Points"), Binding = new System.Windows.Data.Binding("Points"), Width = new DataGridLength(55), ElementStyle = AlignStyle(TextAlignment.Center) });

        CrossGrid.ItemsSource = new ObservableCollection<CrossTableRow>(rows);
    }

    private static Style AlignStyle(TextAlignment alignment)
    {
        var s = new Style(typeof(TextBlock));
        s.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, alignment));
        return s;
    }

    // =========================================================
    //  Cross-Table Kreuz-Hover
    // =========================================================

    private void CrossGrid_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var pt   = e.GetPosition(CrossGrid);
        var hit  = System.Windows.Media.VisualTreeHelper.HitTest(CrossGrid, pt);
        var cell = FindAncestor<DataGridCell>(hit?.VisualHit);

        DataGridColumn? hoveredCol = null;
        DataGridRow?    hoveredRow = null;

        if (cell != null && _playerColumns.Contains(cell.Column))
        {
            hoveredCol = cell.Column;
            hoveredRow = FindAncestor<DataGridRow>(cell);
        }

        if (hoveredCol == _hoveredColumn && hoveredRow == _hoveredRow) return;

        ClearHoveredHeader();
        ClearHighlightedCells();

        _hoveredColumn = hoveredCol;
        _hoveredRow    = hoveredRow;

        if (hoveredCol == null) return;

        var bg = (Brush)FindResource("SfAccentSoftBrush");
        var fg = (Brush)FindResource("SfTextBrush");

        var header = FindHeaderForColumn(hoveredCol);
        if (header != null)
        {
            _origHeaderBg   = header.Background;
            _origHeaderFg   = header.Foreground;
            header.Background = bg;
            header.Foreground = (Brush)FindResource("SfAccentBrush");
            _hoveredHeader  = header;
        }

        foreach (var row in FindAllVisualChildren<DataGridRow>(CrossGrid))
        {
            var c = GetCellForColumn(row, hoveredCol);
            if (c == null) continue;
            c.Background = bg;
            c.Foreground = fg;
            _highlightedCells.Add(c);
        }

        if (hoveredRow != null)
        {
            var presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(hoveredRow);
            if (presenter != null)
            {
                for (int i = 0; i < CrossGrid.Columns.Count; i++)
                {
                    if (presenter.ItemContainerGenerator.ContainerFromIndex(i) is DataGridCell rc)
                    {
                        rc.Background = bg;
                        rc.Foreground = fg;
                        if (!_highlightedCells.Contains(rc))
                            _highlightedCells.Add(rc);
                    }
                }
            }
        }
    }

    private void CrossGrid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        ClearHoveredHeader();
        ClearHighlightedCells();
        _hoveredColumn = null;
        _hoveredRow    = null;
    }

    private void ClearHoveredHeader()
    {
        if (_hoveredHeader == null) return;
        _hoveredHeader.Background = _origHeaderBg;
        _hoveredHeader.Foreground = _origHeaderFg;
        _hoveredHeader = null;
    }

    private void ClearHighlightedCells()
    {
        foreach (var c in _highlightedCells)
        {
            c.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            c.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
        }
        _highlightedCells.Clear();
    }

    private static DataGridCell? GetCellForColumn(DataGridRow row, DataGridColumn col)
    {
        var presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row);
        if (presenter == null) return null;
        int idx = col.DisplayIndex;
        return presenter.ItemContainerGenerator.ContainerFromIndex(idx) as DataGridCell;
    }

    private System.Windows.Controls.Primitives.DataGridColumnHeader? FindHeaderForColumn(DataGridColumn col)
    {
        var presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter>(CrossGrid);
        if (presenter == null) return null;
        return FindAllVisualChildren<System.Windows.Controls.Primitives.DataGridColumnHeader>(presenter)
            .FirstOrDefault(h => h.Column == col);
    }

    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null) { if (d is T t) return t; d = System.Windows.Media.VisualTreeHelper.GetParent(d); }
        return null;
    }

    private static IEnumerable<T> FindAllVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T t) yield return t;
            foreach (var desc in FindAllVisualChildren<T>(child)) yield return desc;
        }
    }

    // =========================================================
    //  Events
    // =========================================================

    private void StandingsTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_db == null) return;

        if (sender is not TabControl tc) return;

        if (tc.SelectedIndex == 1 && !LicenseService.Instance.IsFeatureEnabled(Feature.CrossTable))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("St_Tab_Cross"), LocalizationManager.T("St_Lic_CrossBody"), LicenseEdition.Profi);
            tc.SelectedIndex = 0;
            return;
        }

        if (tc.SelectedIndex == 0) LoadStandings();
        if (tc.SelectedIndex == 1) LoadCrossTable();

        if (BtnPrint != null)
            BtnPrint.Content = tc.SelectedIndex == 1 ? LocalizationManager.T("St_Btn_PrintCross") : LocalizationManager.T("St_Btn_Print");
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        var page = new ExportPage(_db);
        page.ExportHtml();
    }

    private void BtnDisplayBoard_Click(object sender, RoutedEventArgs e)
        => DisplayBoardWindow.OpenGated(_db, DisplayBoardMode.Standings);

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        if (StandingsTabs.SelectedIndex == 1 && _tournament.Mode == TournamentMode.RoundRobin)
        {
            PdfDocumentExports.PrintOrPdf(
                () => PrintService.PrintCrossTable(_db),
                () => PdfDocumentExports.ExportCrossTablePdf(_db));
        }
        else
        {
            PdfDocumentExports.PrintOrPdf(
                () => PrintService.PrintStandings(_db),
                () => PdfDocumentExports.ExportStandingsPdf(_db));
        }
    }
}
