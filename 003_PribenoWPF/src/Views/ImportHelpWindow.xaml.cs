/*
 * Help window for player import. When it opens, it fills a grid with the accepted import columns.
 * A button saves a template file to a path chosen in a save dialog and reports success or failure
 * in a message box.
 */
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using System.Windows;

namespace Pribeno.WPF.Views;

public partial class ImportHelpWindow : MetroWindow
{
    public ImportHelpWindow()
    {
        InitializeComponent();
        LoadColumnTable();
    }

    private void LoadColumnTable()
    {
        // Projects each column description to an anonymous row whose property names the grid binds
        // to. Aliases are cut to the first six and joined, so eight aliases show as "a, b, c, d,
        // e, f".
        var rows = PlayerImportService.ColumnInfo
            .Select(c => new
            {
                c.Column,
                c.Mand,
                Aliases = string.Join(", ", c.Aliases.Take(6))
            })
            .ToList();
        ColumnGrid.ItemsSource = rows;
    }

    private void BtnDownloadTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title      = LocalizationManager.T("ImpH_Save_Title"),
            Filter     = LocalizationManager.T("ImpH_Save_Filter"),
            FileName   = LocalizationManager.T("ImpH_Save_FileName"),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };
        // ShowDialog returns false or null on cancel, so only a confirmed path goes on.
        if (dlg.ShowDialog() != true) return;

        try
        {
            PlayerImportService.GenerateTemplate(dlg.FileName);
            AppDialog.Info(string.Format(LocalizationManager.T("ImpH_Save_OkFmt"), dlg.FileName),
                           LocalizationManager.T("ImpH_Save_OkTitle"));
        }
        catch (Exception ex)
        {
            // Any exception from writing the template is shown with its message, and the window
            // stays open.
            AppDialog.Error(string.Format(LocalizationManager.T("ImpH_Save_ErrFmt"), ex.Message));
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
