/*
 * Shows rows about to be imported, split into new rows and duplicates, and records in Confirmed
 * whether the user chose to import. The constructor builds the grid once, filling the summary and
 * badges, binding the rows and resetting each duplicate's action text. After the window renders,
 * changes on duplicate rows re-run the footer count, so the totals and the Import button follow
 * the user's choices.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Views;

public partial class ImportPreviewWindow : Window
{
    private readonly List<ImportPreviewRow> _rows;

    /// <summary>
    /// Only the Import button sets this, so Cancel or closing the window leaves it false.
    /// </summary>
    public bool Confirmed { get; private set; }

    public ImportPreviewWindow(List<ImportPreviewRow> rows)
    {
        InitializeComponent();
        _rows = rows;
        BuildGrid();
    }

    private void BuildGrid()
    {
        int newCount = _rows.Count(r => !r.IsDuplicate);
        int dupCount = _rows.Count(r =>  r.IsDuplicate);

        TxtSummary.Text = string.Format(LocalizationManager.T("IPW_SummaryFmt"), _rows.Count);
        TxtBadgeNew.Text = string.Format(LocalizationManager.T("IPW_BadgeNewFmt"), newCount);

        // The single-duplicate text takes no count argument, unlike the plural format.
        TxtBadgeDup.Text = dupCount == 1
            ? LocalizationManager.T("IPW_BadgeDupOne")
            : string.Format(LocalizationManager.T("IPW_BadgeDupManyFmt"), dupCount);

        // The duplicate badge is hidden entirely when there are no duplicates.
        BadgeDup.Visibility = dupCount > 0 ? Visibility.Visible : Visibility.Collapsed;

        PreviewGrid.ItemsSource = new ObservableCollection<ImportPreviewRow>(_rows);
        // Set skipped action back to the localized default so the grid shows the correct language
        foreach (var r in _rows.Where(r => r.IsDuplicate))
            r.DuplicateAction = LocalizationManager.T("IPW_Skip");

        UpdateFooter();
    }

    private void UpdateFooter()
    {
        int willInsert = _rows.Count(r => !r.IsDuplicate);
        int willUpdate = _rows.Count(r =>  r.IsDuplicate && r.IsUpdate);
        int willSkip   = _rows.Count(r =>  r.IsDuplicate && !r.IsUpdate);
        // Skipped rows are left out of the total, e.g. 3 new rows and 2 duplicates with one set to
        // update give 3, 1, 1 and a total of 4.
        int total      = willInsert + willUpdate;

        TxtFooterInfo.Text = total > 0
            ? string.Format(LocalizationManager.T("IPW_FooterFmt"), willInsert, willUpdate, willSkip, total)
            : LocalizationManager.T("IPW_Footer_None");

        // Import stays disabled when nothing would be inserted or updated.
        BtnImport.IsEnabled = total > 0;
    }

    private void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnContentRendered(EventArgs e)
    {
        // Only duplicate rows are watched, since only their IsUpdate changes the footer counts.
        base.OnContentRendered(e);
        // Re-update footer live whenever a duplicate row changes
        foreach (var r in _rows.Where(r => r.IsDuplicate))
            r.PropertyChanged += (_, _) => UpdateFooter();
    }

    private void PreviewGrid_LoadingRow(object sender, DataGridRowEventArgs e) { }
}
