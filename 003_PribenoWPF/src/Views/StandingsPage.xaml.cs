using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;
using System.Collections.ObjectModel;
using MACore = Pribeno.Core.Engines;

namespace Pribeno.WPF.Views;

public partial class StandingsPage : UserControl
{
    private readonly AppDbContext _db;
    private readonly Tournament _tournament;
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
            ColPoints.Visibility = ColBz1.Visibility = ColBz.Visibility = ColSobe.Visibility = Visibility.Collapsed;
            ColKoStatus.Visibility = Visibility.Visible;
            BtnExportStandings.Visibility = BtnPrint.Visibility = Visibility.Collapsed;
        }

        Loaded += (_, _) =>
        {
            if (!isRR)
            {
                var tabPanel = FindVisualChild<System.Windows.Controls.Primitives.TabPanel>(StandingsTabs);
                if (tabPanel != null) tabPanel.Visibility = System.Windows.Visibility.Collapsed;
            }
        };

        LoadStandings();
    }

    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null) return null;
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t) return t;
            var r = FindVisualChild<T>(child);
            if (r != null) return r;
        }
        return null;
    }

    public void Refresh()
    {
        _db.Entry(_tournament).Reload();
        LoadStandings();
    }

    /// <summary>External data change: reload the standings without reloading the tournament entity.</summary>
    public void RefreshFromExternalChange()
    {
        LoadStandings();
    }
    // ---------------------- STANDINGS TAB ----------------------
    private void LoadStandings()
    {
        if (_tournament.Mode == TournamentMode.Knockout)
        {
            LoadKoStandings();
            return;
        }

        TxtStandingsHeader.Text = _tournament.CurrentRound == 0
            ? LocalizationManager.T("St_NotStarted")
            : string.Format(LocalizationManager.T("St_RoundOverview"), _tournament.CurrentRound);

        var players = _db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _tournament.Id && !tp.IsWithdrawn)
            .ToList();

        _db.Entry(_tournament).Collection(t => t.Rounds).Query().Include(r => r.Pairings).Load();

        var sorted = new TournamentService().GetStandings(_tournament, players);

        var rows = sorted.Select((tp, i) => new StandingRow(tp, i + 1)).ToList();
        StandingsGrid.ItemsSource = new ObservableCollection<StandingRow>(rows);

        // Podium
        if (sorted.Count >= 1 && _tournament.CurrentRound > 0)
        {
            PodiumPanel.Visibility = Visibility.Visible;
            TxtPodium1Name.Text = rows.Count >= 1 ? rows[0].FullName : "–";
            TxtPodium1Points.Text = rows.Count >= 1 ? rows[0].Points : "–";
            TxtPodium1Sub.Text = rows.Count >= 1 ? string.Format(LocalizationManager.T("St_BZ_Short"), rows[0].BuchholzCut1) : "";
            TxtPodium2Name.Text = rows.Count >= 2 ? rows[1].FullName : "–";
            TxtPodium2Points.Text = rows.Count >= 2 ? rows[1].Points : "–";
            TxtPodium3Name.Text = rows.Count >= 3 ? rows[2].FullName : "–";
            TxtPodium3Points.Text = rows.Count >= 3 ? rows[2].Points : "–";
        }
        else
        {
            PodiumPanel.Visibility = Visibility.Collapsed;
        }
    }

    // ---------------------- CROSSTABLE TAB ----------------------
    private void LoadCrossTable()
    {
        CrossGrid.Columns.Clear();

        if (_tournament.CurrentRound == 0)
        {
            CrossGrid.ItemsSource = null;
            return;
        }

        var players = _db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == _tournament.Id && !tp.IsWithdrawn)
            .OrderByDescending(tp => tp.Points).ThenByDescending(tp => tp.BuchholzCut1).ThenBy(tp => tp.StartingRank)
            .ToList();

        var completedPairings = _db.Rounds
            .Include(r => r.Pairings)
            .Where(r => r.TournamentId == _tournament.Id)
            .SelectMany(r => r.Pairings)
            .Where(p => p.Result != GameResult.Pending && p.Result != GameResult.Bye && p.Result != GameResult.BothBye)
            .ToList();

        var pairingDict = new Dictionary<(int, int), GameResult>();
        foreach (var p in completedPairings)
        {
            if (p.WhitePlayerId == null || p.BlackPlayerId == null) continue;
            pairingDict[(p.WhitePlayerId.Value, p.BlackPlayerId.Value)] = p.Result;
        }

        int n = players.Count;
        var rows2 = new List<CrossTableRow>();

        for (int i = 0; i < n; i++)
        {
            var p1 = players[i];
            var row = new CrossTableRow { Place = i + 1, Name = p1.Player.FullName, Points = p1.Points.ToString("0.0") };

            for (int j = 0; j < n; j++)
            {
                if (i == j)
                {
                    row.Cells.Add("×");
                    continue;
                }

                var p2 = players[j];
                string cell = "–";

                if (pairingDict.TryGetValue((p1.Id, p2.Id), out var res))
                    cell = res.WhiteScore().ToString("0.#");
                else if (pairingDict.TryGetValue((p2.Id, p1.Id), out var res2))
                    cell = res2.BlackScore().ToString("0.#");

                row.Cells.Add(cell);
            }

            rows2.Add(row);
        }

        // Column headers come from the localization resources.
        CrossGrid.Columns.Add(new DataGridTextColumn
        {
            Header = LocalizationManager.T("St_Cross_Place"),
            Binding = new System.Windows.Data.Binding("Place"),
            Width = new DataGridLength(40),
            ElementStyle = AlignStyle(TextAlignment.Center)
        });
        CrossGrid.Columns.Add(new DataGridTextColumn
        {
            Header = LocalizationManager.T("St_Cross_Name"),
            Binding = new System.Windows.Data.Binding("Name"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            ElementStyle = AlignStyle(TextAlignment.Left)
        });
        _playerColumns.Clear();   // alte Spalten sind durch Columns.Clear() weg - Referenzen zuruecksetzen
        for (int j = 0; j < n; j++)
        {
            var tb = new DataGridTextColumn
            {
                Header = (j + 1).ToString(),
                Binding = new System.Windows.Data.Binding($"Cells[{j}]"),
                Width = new DataGridLength(42),
                ElementStyle = AlignStyle(TextAlignment.Center)
            };
            CrossGrid.Columns.Add(tb);
            _playerColumns.Add(tb);   // Spielerspalten fuer das Hover-Highlight merken
        }

        CrossGrid.Columns.Add(new DataGridTextColumn
        {
            Header = LocalizationManager.T("St_Cross_Points"),
            Binding = new System.Windows.Data.Binding("Points"),
            Width = new DataGridLength(55),
            ElementStyle = AlignStyle(TextAlignment.Center)
        });

        CrossGrid.ItemsSource = new ObservableCollection<CrossTableRow>(rows2);
    }



    /// <summary>Style fuer eine TextAlignment-Ausrichtung einer DataGridTextColumn.</summary>
    private static Style AlignStyle(TextAlignment alignment)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, alignment));
        return style;
    }

    // ---------------------- KREUZTABELLEN-HOVER ----------------------

    private DataGridColumnHeader? _hoveredHeader;
    private Brush? _origHeaderBg;
    private Brush? _origHeaderFg;
    private DataGridColumn? _hoveredColumn;
    private DataGridRow? _hoveredRow;

    private void CrossGrid_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var pos = e.GetPosition(CrossGrid);
        var hitResult = VisualTreeHelper.HitTest(CrossGrid, pos);
        var cell = FindAncestor<DataGridCell>(hitResult?.VisualHit);

        DataGridColumn? newCol = null;
        DataGridRow? newRow = null;

        if (cell != null && _playerColumns.Contains(cell.Column))
        {
            newCol = cell.Column;
            newRow = FindAncestor<DataGridRow>(cell);
        }

        if (newCol == _hoveredColumn && newRow == _hoveredRow)
            return;

        ClearHoveredHeader();
        ClearHighlightedCells();

        _hoveredColumn = newCol;
        _hoveredRow = newRow;

        if (newCol == null)
            return;

        var hoverBg = (Brush)FindResource("SfAccentSoftBrush");
        var hoverFg = (Brush)FindResource("SfTextBrush");

        // Spaltenkopf highlighten
        var header = FindHeaderForColumn(newCol);
        if (header != null)
        {
            _origHeaderBg = header.Background;
            _origHeaderFg = header.Foreground;
            header.Background = hoverBg;
            header.Foreground = (Brush)FindResource("SfAccentBrush");
            _hoveredHeader = header;
        }

        // Alle sichtbaren Zellen dieser Spalte highlighten
        foreach (var row in FindAllVisualChildren<DataGridRow>(CrossGrid))
        {
            var c = GetCellForColumn(row, newCol);
            if (c != null)
            {
                c.Background = hoverBg;
                c.Foreground = hoverFg;
                _highlightedCells.Add(c);
            }
        }

        // Alle Zellen der aktuellen Zeile highlighten
        if (newRow != null)
        {
            var presenter = FindVisualChild<DataGridCellsPresenter>(newRow);
            if (presenter != null)
            {
                for (int i = 0; i < CrossGrid.Columns.Count; i++)
                {
                    var cell2 = presenter.ItemContainerGenerator.ContainerFromIndex(i) as DataGridCell;
                    if (cell2 != null)
                    {
                        cell2.Background = hoverBg;
                        cell2.Foreground = hoverFg;
                        if (!_highlightedCells.Contains(cell2))
                            _highlightedCells.Add(cell2);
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
        _hoveredRow = null;
    }

    private void ClearHoveredHeader()
    {
        if (_hoveredHeader == null) return;
        _hoveredHeader.Background = _origHeaderBg;
        _hoveredHeader.Foreground = _origHeaderFg;
        _hoveredHeader = null;
    }



    /// <summary>Hervorgehobene Zellen auf die Werte aus dem Style zuruecksetzen.</summary>
    private void ClearHighlightedCells()
    {
        foreach (var cell in _highlightedCells)
        {
            cell.ClearValue(DataGridCell.BackgroundProperty);
            cell.ClearValue(DataGridCell.ForegroundProperty);
        }
        _highlightedCells.Clear();
    }

    /// <summary>Find the cell of the given column in a row.</summary>
    private static DataGridCell? GetCellForColumn(DataGridRow row, DataGridColumn col)
    {
        var presenter = FindVisualChild<DataGridCellsPresenter>(row);
        if (presenter == null) return null;
        int idx = col.DisplayIndex;
        return presenter.ItemContainerGenerator.ContainerFromIndex(idx) as DataGridCell;
    }

    private DataGridColumnHeader? FindHeaderForColumn(DataGridColumn col)
    {
        var headersPresenter = FindVisualChild<DataGridColumnHeadersPresenter>(CrossGrid);
        if (headersPresenter == null) return null;

        foreach (var header in FindAllVisualChildren<DataGridColumnHeader>(headersPresenter))
        {
            if (header.Column == col)
                return header;
        }
        return null;
    }

    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null)
        {
            if (d is T t) return t;
            d = VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    private static IEnumerable<T> FindAllVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t) yield return t;
            foreach (var grandChild in FindAllVisualChildren<T>(child))
                yield return grandChild;
        }
    }

    private void StandingsTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guard: SelectionChanged also fires at XAML parse time before _db is set.
        if (_db == null) return;
        if (sender is not TabControl tc) return;

        // Crosstable is a licensed feature: revert and show the upgrade prompt
        if (tc.SelectedIndex == 1 && !Core.Licensing.LicenseService.Instance.IsFeatureEnabled(Core.Licensing.Feature.ExportCrosstable))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("St_Tab_Cross"), LocalizationManager.T("St_Lic_CrossBody"), Core.Licensing.LicenseEdition.StrictPremium);
            tc.SelectedIndex = 0;
            return;
        }

        if (tc.SelectedIndex == 0) LoadStandings();
        if (tc.SelectedIndex == 1) LoadCrossTable();

        // Adjust the top button "Print" caption based on the active tab
        if (BtnPrint != null)
            BtnPrint.Content = tc.SelectedIndex == 1 ? LocalizationManager.T("St_Btn_PdfCross") : LocalizationManager.T("St_Btn_Print");
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        var ep = new ExportPage(_db);
        ep.ExportHtml();
    }

    private void BtnDisplayBoard_Click(object sender, RoutedEventArgs e) =>
        DisplayBoardWindow.OpenGated(_db, DisplayBoardMode.Standings);

    /// <summary>Print or export as PDF either the standings or the cross table.</summary>
    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Either standings or cross table; cross table only available for RR tournaments
        if (StandingsTabs.SelectedIndex == 1 && _tournament.Mode == TournamentMode.RoundRobin)
            PdfDocumentExports.PrintOrPdf(() => PdfDocumentExports.PrintCrossTable(_db), () => PdfDocumentExports.ExportCrossTablePdf(_db));
        else
            PdfDocumentExports.PrintOrPdf(() => PdfDocumentExports.PrintStandings(_db), () => PdfDocumentExports.ExportStandingsPdf(_db));
    }
}
