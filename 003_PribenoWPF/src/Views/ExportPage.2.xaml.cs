using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;
using Pribeno.Export;
using Pribeno.Export.Dsb;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

public partial class ExportPage : Page
{
    private readonly AppDbContext _db;

    public ExportPage(AppDbContext db)
    {
        InitializeComponent();
        _db = db;
        UpdateDsbOnlineUi();
        BuildContentList();
    }

    /// <summary>True, wenn das Feature lizenziert ist; andernfalls Upgrade-Hinweis.</summary>
    private static bool RequireFeature(
        Feature f,
        string featureName,
        string message,
        LicenseEdition minEdition)
    {
        if (LicenseService.Instance.IsFeatureEnabled(f))
            return true;
        LicenseUpgradePrompt.Show(featureName, message, minEdition);
        return false;
    }

    // ── Was wird exportiert? (typabhängig) ───────────
    private sealed record ContentItem(ExportContent Id, string Icon, string Title, string Desc);
    private sealed record FormatOption(ExportFormat Fmt, string Label);

    /// <summary>Füllt die Inhalte-Liste passend zum Turniertyp.</summary>
    private void BuildContentList()
    {
        var t = _db.Tournaments.FirstOrDefault();
        var items = new List<ContentItem>();
        if (t != null)
        {
            items.Add(new(ExportContent.PlayerList, "👥",
                LocalizationManager.T("Exp_Content_Players"), LocalizationManager.T("Exp_Content_Players_Desc")));
            items.Add(new(ExportContent.Pairings, "🖨",
                LocalizationManager.T("Exp_Content_Pairings"), LocalizationManager.T("Exp_Content_Pairings_Desc")));
            items.Add(new(ExportContent.AllRounds, "📑",
                LocalizationManager.T("Exp_Content_AllRounds"), LocalizationManager.T("Exp_Content_AllRounds_Desc")));
            items.Add(new(ExportContent.Standings, "📋",
                LocalizationManager.T("Exp_Content_Standings"), LocalizationManager.T("Exp_Content_Standings_Desc")));

            if (t.Mode == TournamentMode.RoundRobin)
            {
                items.Add(new(ExportContent.CrossTable, "🗂",
                    LocalizationManager.T("Exp_Content_CrossTable"), LocalizationManager.T("Exp_Content_CrossTable_Desc")));
            }

            if (t.IsTeamTournament)
            {
                items.Add(new(ExportContent.TeamPairings, "🤝",
                    LocalizationManager.T("Exp_Content_TeamPairings"), LocalizationManager.T("Exp_Content_TeamPairings_Desc")));
                items.Add(new(ExportContent.TeamStandings, "🏆",
                    LocalizationManager.T("Exp_Content_TeamStandings"), LocalizationManager.T("Exp_Content_TeamStandings_Desc")));
            }

            items.Add(new(ExportContent.Report, "📄",
                LocalizationManager.T("Exp_Content_Report"), LocalizationManager.T("Exp_Content_Report_Desc")));
        }

        LstContent.ItemsSource = items;
        if (items.Count > 0) LstContent.SelectedIndex = 0;
    }

    private void LstContent_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var item = LstContent.SelectedItem as ContentItem;

        // Turnierbericht-Optionen nur anzeigen, wenn „Turnierbericht" gewählt ist.
        PnlReportOptions.Visibility = item?.Id == ExportContent.Report
            ? Visibility.Visible : Visibility.Collapsed;

        RefreshFormats();
    }

    /// <summary>Stellt die Formate des gewählten Inhalts dar (mit Sperr-Suffix bei fehlender Integration).</summary>
    private void RefreshFormats()
    {
        if (LstContent.SelectedItem is not ContentItem item)
        {
            CmbFormat.ItemsSource = null;
            return;
        }

        var previous = (CmbFormat.SelectedItem as FormatOption)?.Fmt;
        var options = ExportCatalog.Matrix[item.Id].Select(fmt =>
        {
            var label = LocalizationManager.T($"Exp_Format_{fmt}");
            var missing = ExportCatalog.MissingEdition(item.Id, fmt);
            if (missing != null)
                label += "  " + string.Format(LocalizationManager.T("Exp_LockedSuffixFmt"), missing);
            return new FormatOption(fmt, label);
        }).ToList();

        CmbFormat.ItemsSource = options;

        // Bisheriges Format möglichst beibehalten, sonst das erste
        var idx = previous.HasValue ? options.FindIndex(o => o.Fmt == previous.Value) : -1;
        CmbFormat.SelectedIndex = idx >= 0 ? idx : 0;
    }

    // ── Format-/Aktionssteuerung ───────────────────────────────────────────────
    private void CmbFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BtnExport == null) return;
        BtnExport.Content = (CmbFormat.SelectedItem as FormatOption)?.Fmt == ExportFormat.Print
            ? LocalizationManager.T("Exp_BtnPrint")
            : LocalizationManager.T("Exp_BtnExport");
    }

    /// <summary>
    /// Führt Inhalt + Format aus. Die ggf. benötigte Lizenz-Integration entscheidet das
    /// Gate-Katalog je Kombination (ExportCatalog.GatesFor).
    /// </summary>
    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        if (LstContent.SelectedItem is not ContentItem item) return;
        if (CmbFormat.SelectedItem is not FormatOption option) return;

        foreach (var gate in ExportCatalog.GatesFor(item.Id, option.Fmt))
            if (!RequireFeature(gate.Feature,
                    LocalizationManager.T(gate.NameKey), LocalizationManager.T(gate.MsgKey), gate.Edition))
                return;

        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;

        PdfDocumentExports.SafeRun(() => Dispatch(item.Id, option.Fmt, t));
    }

    /// <summary>Delegiert an die bestehenden Druck-/Export-Methoden; jede darf werfen.</summary>
    private void Dispatch(ExportContent content, ExportFormat format, Tournament t)
    {
        switch (content)
        {
            case ExportContent.PlayerList:
                switch (format)
                {
                    case ExportFormat.Print: PrintService.PrintPlayerList(_db); break;
                    case ExportFormat.Pdf: PdfDocumentExports.ExportPlayerListPdf(_db); break;
                    default: TabularExports.PlayerList(_db, format); break;
                }
                break;

            case ExportContent.Pairings:
                switch (format)
                {
                    case ExportFormat.Print: PrintService.PrintPairings(_db, t.CurrentRound); break;
                    case ExportFormat.Pdf: PdfDocumentExports.ExportPairingsPdf(_db, t.CurrentRound); break;
                    default: TabularExports.Pairings(_db, t.CurrentRound, format); break;
                }
                break;

            case ExportContent.AllRounds:
                switch (format)
                {
                    case ExportFormat.Print: PrintService.PrintAllPairings(_db); break;
                    case ExportFormat.Pdf: PdfDocumentExports.ExportAllPairingsPdf(_db); break;
                    default: TabularExports.AllRounds(_db, format); break;
                }
                break;

            case ExportContent.Standings:
                switch (format)
                {
                    case ExportFormat.Print: PrintService.PrintStandings(_db); break;
                    case ExportFormat.Pdf: PdfDocumentExports.ExportStandingsPdf(_db); break;
                    default: TabularExports.Standings(_db, format); break;
                }
                break;

            case ExportContent.CrossTable:
                switch (format)
                {
                    case ExportFormat.Print: PrintService.PrintCrossTable(_db); break;
                    case ExportFormat.Pdf: PdfDocumentExports.ExportCrossTablePdf(_db); break;
                    default: TabularExports.CrossTable(_db, format); break;
                }
                break;

            case ExportContent.TeamPairings:
                switch (format)
                {
                    case ExportFormat.Print: PrintService.PrintTeamPairings(_db, t.CurrentRound); break;
                    case ExportFormat.Pdf: PdfDocumentExports.ExportTeamPairingsPdf(_db, t.CurrentRound); break;
                }
                break;

            case ExportContent.TeamStandings:
                switch (format)
                {
                    case ExportFormat.Print: PrintService.PrintTeamStandings(_db); break;
                    case ExportFormat.Pdf: PdfDocumentExports.ExportTeamStandingsPdf(_db); break;
                    default: TabularExports.TeamStandings(_db, format); break;
                }
                break;

            case ExportContent.Report:
                switch (format)
                {
                    case ExportFormat.Print: PrintService.PrintTournamentReport(_db); break;
                    case ExportFormat.Pdf: ExportPdf(); break;
                    case ExportFormat.Excel: ExportExcel(); break;
                    case ExportFormat.Html: ExportReportHtml(); break;
                    // CSV kommt aus dem Tabelle-Eintrag.
                    case ExportFormat.Csv: break;
                }
                break;
        }
    }

    // ── HTML Export ───────────────────────────────────────────────────────────
    private void BtnHtml_Click(object sender, RoutedEventArgs e) => ExportHtml();

    private void BtnExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireFeature(Feature.XlsxExport,
            LocalizationManager.T("Exp_Gate_ExcelName"),
            LocalizationManager.T("Exp_Gate_ExcelMsg"),
            LicenseEdition.Verein))
            return;
        ExportExcel();
    }

    private void BtnPrintReport_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireFeature(Feature.PrintAllRounds,
            LocalizationManager.T("Exp_Gate_PrintAllName"),
            LocalizationManager.T("Exp_Gate_PrintAllMsg"),
            LicenseEdition.Verein))
            return;
        PdfDocumentExports.SafeRun(() => PrintService.PrintTournamentReport(_db));
    }

    private void BtnPdfReport_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireFeature(Feature.PdfExport,
            LocalizationManager.T("Exp_Gate_PdfName"),
            LocalizationManager.T("Exp_Gate_PdfMsg"),
            LicenseEdition.Verein))
            return;
        ExportPdf();
    }

    private void BtnTrf_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireFeature(Feature.TrfExport,
            LocalizationManager.T("Exp_Gate_TrfName"),
            LocalizationManager.T("Exp_Gate_TrfMsg"),
            LicenseEdition.Profi))
            return;
        ExportTrf();
    }

    private void BtnDsbXml_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireFeature(Feature.DwzExport,
            LocalizationManager.T("Exp_Gate_DsbName"),
            LocalizationManager.T("Exp_Gate_DsbMsg"),
            LicenseEdition.Verein))
            return;
        ExportDsbXml();
    }

    private void BtnPrintPairings_Click(object sender, RoutedEventArgs e)
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;
        PdfDocumentExports.SafeRun(() => PrintService.PrintPairings(_db, t.CurrentRound));
    }

    private void BtnPrintStandings_Click(object sender, RoutedEventArgs e)
        => PdfDocumentExports.SafeRun(() => PrintService.PrintStandings(_db));

    private void BtnPrintPlayers_Click(object sender, RoutedEventArgs e)
        => PdfDocumentExports.SafeRun(() => PrintService.PrintPlayerList(_db));

    private void BtnPrintAll_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireFeature(Feature.PrintAllRounds,
            LocalizationManager.T("Exp_Gate_PrintAllName"),
            LocalizationManager.T("Exp_Gate_PrintAllMsg"),
            LicenseEdition.Verein))
            return;
        PdfDocumentExports.SafeRun(() => PrintService.PrintAllPairings(_db));
    }

    private void BtnPdfPairings_Click(object sender, RoutedEventArgs e)
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;
        PdfDocumentExports.ExportPairingsPdf(_db, t.CurrentRound);
    }

    private void BtnPdfStandings_Click(object sender, RoutedEventArgs e)
        => PdfDocumentExports.ExportStandingsPdf(_db);

    private void BtnPdfPlayers_Click(object sender, RoutedEventArgs e)
        => PdfDocumentExports.ExportPlayerListPdf(_db);

    private void BtnPdfAll_Click(object sender, RoutedEventArgs e)
        => PdfDocumentExports.ExportAllPairingsPdf(_db);

    public void ExportHtml()
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;

        var dlg = new SaveFileDialog
        {
            Title = LocalizationManager.T("Exp_HtmlTitle"),
            Filter = LocalizationManager.T("Exp_Filter_Html"),
            InitialDirectory = DatabaseFactory.DefaultDirectory,
            FileName = SanitizeFilename(t.Name) + LocalizationManager.T("Exp_File_Standings")
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            var html = BuildHtml(t);
            File.WriteAllText(dlg.FileName, html, Encoding.UTF8);
            AppDialog.Info(string.Format(LocalizationManager.T("Export_Msg_SavedPathFmt"), dlg.FileName), LocalizationManager.T("Exp_OkTitle"));
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_ExportFmt"), ex.Message));
        }
    }

    private string BuildHtml(Tournament t)
    {
        var players = _db.TournamentPlayers.Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
            .OrderByDescending(tp => tp.Points)
            .ThenByDescending(tp => tp.BuchholzCut1)
            .ThenByDescending(tp => tp.BuchholzFull)
            .ThenByDescending(tp => tp.SonnebornBerger)
            .ToList();

        var rounds = _db.Rounds
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp!.Player)
            .Where(r => r.TournamentId == t.Id)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        var sb = new StringBuilder();
        var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        sb.AppendLine($"<!DOCTYPE html><html lang='{lang}'><head>");
        sb.AppendLine("<meta charset='UTF-8'>");
        sb.AppendLine($"<title>{Esc(t.Name)} – Pribeno</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:Segoe UI,sans-serif;background:#f1f5f9;color:#1e293b;margin:0;padding:24px}");
        sb.AppendLine("h1{color:#1d4ed8;margin-bottom:4px}");
        sb.AppendLine(".meta{color:#64748b;font-size:13px;margin-bottom:32px}");
        sb.AppendLine("h2{color:#334155;border-bottom:2px solid #cbd5e1;padding-bottom:6px}");
        sb.AppendLine("table{border-collapse:collapse;width:100%;margin-bottom:32px;background:#fff;border-radius:8px;overflow:hidden;box-shadow:0 1px 3px rgba(0,0,0,.1)}");
        sb.AppendLine("th{background:#1e3a5f;color:#fff;padding:10px 12px;text-align:left;font-size:13px}");
        sb.AppendLine("td{padding:8px 12px;font-size:13px;border-bottom:1px solid #e2e8f0}");
        sb.AppendLine("tr:last-child td{border-bottom:none}");
        sb.AppendLine("tr:nth-child(even) td{background:#f8fafc}");
        sb.AppendLine(".bye{color:#94a3b8;font-style:italic}");
        sb.AppendLine("</style></head><body>");
        sb.AppendLine($"<h1>♟ {Esc(t.Name)}</h1>");

        sb.AppendLine("<p class='meta'>");
        if (!string.IsNullOrWhiteSpace(t.Location))
            sb.Append($"{Esc(LocalizationManager.T("Export_Meta_LocationLbl"))} {Esc(t.Location)} &nbsp;|&nbsp; ");
        sb.Append($"{Esc(LocalizationManager.T("Export_Meta_DateLbl"))} {t.StartDate:dd.MM.yyyy}");
        if (!string.IsNullOrWhiteSpace(t.Arbiter))
            sb.Append($" &nbsp;|&nbsp; {Esc(LocalizationManager.T("Rpt_Lbl_Arbiter"))} {Esc(t.Arbiter)}");
        sb.Append($" &nbsp;|&nbsp; {Esc(LocalizationManager.T("Export_Meta_ModeLbl"))} {Esc(ModeLabelRpt(t.Mode))}");
        sb.AppendLine("</p>");

        // Rangliste
        sb.AppendLine($"<h2>{Esc(LocalizationManager.T("Rpt_Standings"))}</h2>");
        sb.AppendLine("<table><thead><tr>");
        sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_Rank"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Title"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Name"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Club"))}</th><th>DWZ</th><th>{Esc(LocalizationManager.T("Rpt_Col_Points"))}</th><th>{Esc(LocalizationManager.T("Porting_Tiebreaker_Buchholz"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_BhFull"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_SoBe"))}</th>");
        sb.AppendLine("</tr></thead><tbody>");
        int rank = 1;
        foreach (var p in players)
        {
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{rank++}</td>");
            sb.AppendLine($"<td>{Esc(p.Player.Title)}</td>");
            sb.AppendLine($"<td>{Esc(p.Player.FullName)}</td>");
            sb.AppendLine($"<td>{Esc(p.Player.Club)}</td>");
            sb.AppendLine($"<td>{p.RatingAtStart}</td>");
            sb.AppendLine($"<td><b>{p.Points:0.#}</b></td>");
            sb.AppendLine($"<td>{p.BuchholzCut1:0.##}</td>");
            sb.AppendLine($"<td>{p.BuchholzFull:0.##}</td>");
            sb.AppendLine($"<td>{p.SonnebornBerger:0.##}</td>");
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</tbody></table>");

        // Paarungen
        foreach (var r in rounds)
        {
            sb.AppendLine($"<h2>{string.Format(LocalizationManager.T("Rpt_RoundFmt"), r.RoundNumber)}{(r.Date.HasValue ? $" – {r.Date.Value:dd.MM.yyyy}" : "")}</h2>");
            sb.AppendLine("<table><thead><tr>");
            sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_Board"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_White"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Result"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Black"))}</th>");
            sb.AppendLine("</tr></thead><tbody>");
            foreach (var pg in r.Pairings.OrderBy(x => x.BoardNumber))
            {
                var white = pg.WhitePlayer?.Player.FullName ?? "–";
                var black = pg.IsBye ? $"<span class='bye'>{Esc(LocalizationManager.T("Common_Bye"))}</span>" : Esc(pg.BlackPlayer?.Player.FullName ?? "–");
                var result = pg.Result.ToDisplayString();
                sb.AppendLine($"<tr><td>{pg.BoardNumber}</td><td>{Esc(white)}</td><td><b>{Esc(result)}</b></td><td>{black}</td></tr>");
            }
            sb.AppendLine("</tbody></table>");
        }

        sb.AppendLine($"<p style='color:#94a3b8;font-size:11px'>{Esc(string.Format(LocalizationManager.T("Export_Footer_CreatedFmt"), BrandingService.ProductLabel + BrandingService.FooterSuffix, $"{DateTime.Now:dd.MM.yyyy HH:mm}"))}</p>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    public void ExportExcel()
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;

        var dlg = new SaveFileDialog
        {
            Title = LocalizationManager.T("Exp_ExcelTitle"),
            Filter = LocalizationManager.T("Exp_Filter_Excel"),
            InitialDirectory = DatabaseFactory.DefaultDirectory,
            FileName = SanitizeFilename(t.Name) + LocalizationManager.T("Exp_File_Standings")
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            var (players, rounds) = LoadExportData(t);
            ExcelExportService.Export(t, players, rounds, dlg.FileName);
            AppDialog.Info(string.Format(LocalizationManager.T("Exp_Ok_ExcelFmt"), dlg.FileName), LocalizationManager.T("Exp_OkTitle"));
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_ExcelFmt"), ex.Message));
        }
    }

    public void ExportPdf()
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;

        var dlg = new SaveFileDialog
        {
            Title = LocalizationManager.T("Exp_PdfTitle"),
            Filter = LocalizationManager.T("Exp_Filter_Pdf"),
            InitialDirectory = DatabaseFactory.DefaultDirectory,
            FileName = SanitizeFilename(t.Name) + LocalizationManager.T("Exp_File_Standings")
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            var (players, rounds) = LoadExportData(t);
            PdfExportService.Export(t, players, rounds, dlg.FileName);

            if (AppDialog.Confirm(string.Format(LocalizationManager.T("Export_Msg_SavedOpenPdfFmt"), dlg.FileName), LocalizationManager.T("Exp_OkTitle")))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName)
                    { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_PdfFmt"), ex.Message));
        }
    }

    private (List<TournamentPlayer> Players, List<Round> Rounds) LoadExportData(Tournament t)
    {
        var players = _db.TournamentPlayers.Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
            .OrderByDescending(tp => tp.Points)
            .ThenByDescending(tp => tp.BuchholzCut1)
            .ThenByDescending(tp => tp.BuchholzFull)
            .ThenByDescending(tp => tp.SonnebornBerger)
            .ToList();

        var rounds = _db.Rounds
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp!.Player)
            .Where(r => r.TournamentId == t.Id)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        return (players, rounds);
    }

    public void ExportTrf()
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;

        var dlg = new SaveFileDialog
        {
            Title = LocalizationManager.T("Exp_TrfTitle"),
            Filter = LocalizationManager.T("Exp_Filter_Trf"),
            InitialDirectory = DatabaseFactory.DefaultDirectory,
            FileName = SanitizeFilename(t.Name) ?? ""
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            var players = _db.TournamentPlayers
                .Include(tp => tp.Player)
                .Where(tp => tp.TournamentId == t.Id)
                .OrderBy(tp => tp.StartingRank)
                .ToList();

            var rounds = _db.Rounds
                .Include(r => r.Pairings)
                .Where(r => r.TournamentId == t.Id)
                .OrderBy(r => r.RoundNumber)
                .ToList();

            TrfExportService.Export(t, players, rounds, dlg.FileName);
            AppDialog.Info(string.Format(LocalizationManager.T("Export_Msg_SavedFmt"), dlg.FileName), LocalizationManager.T("Exp_OkTitle"));
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_ExportFmt"), ex.Message));
        }
    }

    public void ExportDsbXml()
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null)
            return;

        try
        {
            var input = DsbOnlineReportFlow.BuildInput(_db, t);
            var validation = DwzReportValidator.Validate(input);

            if (!validation.IsValid)
            {
                AppDialog.Warn(
                    LocalizationManager.T("Exp_Dsb_ErrHeader") + "\n\n" + DsbOnlineReportFlow.FormatIssues(validation.Errors),
                    LocalizationManager.T("Exp_DsbTitle"));

                return;
            }

            if (validation.Warnings.Count > 0)
            {
                if (!AppDialog.Confirm(
                        LocalizationManager.T("Exp_Dsb_WarnHeader") + "\n\n" + DsbOnlineReportFlow.FormatIssues(validation.Warnings) + "\n\n" +
                        LocalizationManager.T("Exp_Dsb_ContinueQuestion"),
                        LocalizationManager.T("Exp_DsbTitle")))
                {
                    return;
                }
            }

            if (string.IsNullOrWhiteSpace(t.DsbTournamentUuid))
            {
                t.DsbTournamentUuid = Guid.NewGuid().ToString();
                _db.SaveChanges();
            }

            var dlg = new SaveFileDialog
            {
                Title      = LocalizationManager.T("Exp_DsbTitle"),
                Filter     = LocalizationManager.T("Exp_Filter_Dsb"),
                InitialDirectory = DatabaseFactory.DefaultDirectory,
                FileName   = SanitizeFilename(t.Name) + LocalizationManager.T("Exp_File_DwzReport"),
            };

            if (dlg.ShowDialog() != true)
                return;

            DsbXmlExportService.Export(input, dlg.FileName);
            AppDialog.Info(string.Format(LocalizationManager.T("Export_Msg_SavedFmt"), dlg.FileName), LocalizationManager.T("Exp_OkTitle"));
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_ExportFmt"), ex.Message));
        }
    }

    private async void BtnDsbOnline_Click(object sender, RoutedEventArgs e)
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null)
            return;

        await DsbOnlineReportFlow.RunAsync(_db, t);
        UpdateDsbOnlineUi();
    }

    private void UpdateDsbOnlineUi()
    {
        var t = _db.Tournaments.FirstOrDefault();
        var canSubmit = DsbSubmissionService.CanSubmit;
        BtnDsbOnline.Visibility = canSubmit ? Visibility.Visible : Visibility.Collapsed;
        TxtDsbSubmitted.Visibility = canSubmit && t?.DsbSubmittedAtUtc != null
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (t?.DsbSubmittedAtUtc != null)
        {
            var local = t.DsbSubmittedAtUtc.Value.ToLocalTime();
            TxtDsbSubmitted.Text = string.Format(LocalizationManager.T("Export_Msg_SubmittedAtFmt"), local.ToString("dd.MM.yyyy HH:mm"));
        }
    }

    // ── Turnierbericht ────────────────────────────────────────────────────────
    private void BtnReport_Click(object sender, RoutedEventArgs e) => ExportReportHtml();

    private void ExportReportHtml()
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;
        bool detailed = RbReportDetailed?.IsChecked == true;

        var dlg = new SaveFileDialog
        {
            Title = LocalizationManager.T("Exp_ReportTitle"),
            Filter = LocalizationManager.T("Exp_Filter_Html"),
            InitialDirectory = DatabaseFactory.DefaultDirectory,
            FileName = SanitizeFilename(t.Name) + LocalizationManager.T("Exp_File_Report")
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var html = BuildTournamentReport(t, detailed);
            File.WriteAllText(dlg.FileName, html, Encoding.UTF8);
            AppDialog.Info(string.Format(LocalizationManager.T("Exp_Ok_ReportFmt"), dlg.FileName), LocalizationManager.T("Exp_OkTitle"));
        }
        catch (Exception ex) { AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_GenericFmt"), ex.Message)); }
    }

    private string BuildTournamentReport(Tournament t, bool detailed)
    {
        var allPlayers = _db.TournamentPlayers.Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id).OrderBy(tp => tp.StartingRank).ToList();
        var allRounds = _db.Rounds
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp!.Player)
            .Where(r => r.TournamentId == t.Id).OrderBy(r => r.RoundNumber).ToList();
        var players = allPlayers.Where(tp => !tp.IsWithdrawn).ToList();

        string ratingSys = t.RatingSystem == RatingSystem.Fide ? "Elo" : "DWZ";
        var sb = new StringBuilder();
        var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        sb.AppendLine($"<!DOCTYPE html><html lang='{lang}'><head><meta charset='UTF-8'>");
        sb.AppendLine($"<title>{Esc(string.Format(LocalizationManager.T("Rpt_DocTitleFmt"), t.Name))}</title>");
        sb.AppendLine(ReportCss());
        sb.AppendLine("</head><body>");

        // Header
        sb.AppendLine("<div class='rpt-header'>");
        sb.AppendLine($"<div class='rpt-icon'>♟</div><div>");
        sb.AppendLine($"<h1>{Esc(t.Name)}</h1>");
        sb.AppendLine($"<p class='rpt-sub'>{Esc(LocalizationManager.T("Rpt_OfficialReport"))} &nbsp;·&nbsp; {Esc(detailed ? LocalizationManager.T("Rpt_AnalysisPro") : LocalizationManager.T("Rpt_AnalysisStd"))}</p>");
        sb.AppendLine("</div></div>");

        // Meta
        sb.AppendLine("<div class='meta-grid'>");
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Date"), DateRange(t));
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Venue"), t.Location ?? "–");
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Mode"), ModeLabelRpt(t.Mode));
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_PairingSystem"), PairingMethodLabel(t.PairingMethod));
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Rounds"), $"{t.CurrentRound} / {t.TotalRounds}");
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Arbiter"), t.Arbiter ?? "–");
        if (!string.IsNullOrWhiteSpace(t.Organizer))
            RptMeta(sb, LocalizationManager.T("Rpt_Meta_Organizer"), t.Organizer!);
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Rating"), t.IsRated
            ? string.Format(LocalizationManager.T("Rpt_RatedFmt"), t.RatingSystem == RatingSystem.Fide ? "FIDE Elo" : "DWZ")
            : LocalizationManager.T("Rpt_NotRated"));
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Participants"), string.Format(LocalizationManager.T("Rpt_PlayersFmt"), players.Count));
        sb.AppendLine("</div>");

        if (detailed)
        {
            sb.AppendLine($"<h2>{Esc(LocalizationManager.T("Rpt_H_Regulation"))}</h2><div class='info-box'>");
            sb.AppendLine($"<p><b>{Esc(LocalizationManager.T("Rpt_H_PairingSystem"))}</b> {Esc(PairingMethodLabel(t.PairingMethod))}</p>");
            sb.AppendLine($"<p><b>{Esc(LocalizationManager.T("Rpt_H_Tiebreaker"))}</b> {Esc(TiebreakerChain(t))}</p>");
            sb.AppendLine($"<p><b>{Esc(LocalizationManager.T("Rpt_H_PointValues"))}</b> {Esc(t.ByeValue >= 1.0 ? LocalizationManager.T("Rpt_ByeFull") : LocalizationManager.T("Rpt_ByeHalf"))}</p>");
            if (t.ClubProtection)
                sb.AppendLine($"<p><b>{Esc(LocalizationManager.T("Rpt_Lbl_ClubProtection"))}</b> {Esc(string.Format(LocalizationManager.T("Rpt_ClubProt_ActiveFmt"), (object)(t.ClubProtectionRounds != 0 ? t.ClubProtectionRounds.ToString() : LocalizationManager.T("Rpt_ClubProt_All"))))}</p>");
            if (t.Mode == TournamentMode.Swiss)
            {
                sb.AppendLine($"<p style='margin-top:8px'><b>{Esc(LocalizationManager.T("Rpt_Dutch_Header"))}</b></p><ol>");
                sb.AppendLine($"<li>{Esc(LocalizationManager.T("Rpt_Dutch_L1"))}</li>");
                sb.AppendLine($"<li>{Esc(LocalizationManager.T("Rpt_Dutch_L2"))}</li>");
                sb.AppendLine($"<li>{Esc(LocalizationManager.T("Rpt_Dutch_L3"))}</li>");
                sb.AppendLine($"<li>{Esc(LocalizationManager.T("Rpt_Dutch_L4"))}</li>");
                sb.AppendLine($"<li>{Esc(LocalizationManager.T("Rpt_Dutch_L5"))}</li>");
                sb.AppendLine("</ol>");
            }
            sb.AppendLine("</div>");
        }

        // Starting list
        sb.AppendLine($"<h2>{Esc(LocalizationManager.T("Rpt_H_StartList"))}</h2>");
        sb.AppendLine("<table><thead><tr>");
        sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_No"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Title"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Name"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Club"))}</th><th>{Esc(ratingSys)}</th>");
        sb.AppendLine("</tr></thead><tbody>");
        foreach (var tp in allPlayers)
        {
            string rowCls = tp.IsWithdrawn ? " class='muted'" : "";
            sb.Append($"<tr{rowCls}><td class='num'>{tp.StartingRank}</td>");
            sb.Append($"<td>{Esc(tp.Player.Title)}</td>");
            sb.Append($"<td>{Esc(tp.Player.FullName)}");
            if (tp.IsWithdrawn) sb.Append($" <span class='badge-red'>{Esc(LocalizationManager.T("Rpt_Withdrawn"))}</span>");
            sb.Append("</td>");
            sb.Append($"<td>{Esc(tp.Player.Club)}</td>");
            sb.Append($"<td class='num'>{tp.RatingAtStart?.ToString() ?? "–"}</td></tr>");
            sb.AppendLine();
        }
        sb.AppendLine("</tbody></table>");

        // Round results
        foreach (var r in allRounds)
        {
            sb.AppendLine($"<h2>{string.Format(LocalizationManager.T("Rpt_RoundFmt"), r.RoundNumber)}{(r.Date.HasValue ? $" – {r.Date.Value:dd.MM.yyyy}" : "")}</h2>");

            if (detailed && r.RoundNumber > 1)
            {
                var preRound = ComputePreRoundStates(allPlayers, allRounds, r.RoundNumber);
                sb.AppendLine($"<h3>{Esc(LocalizationManager.T("Rpt_H_PairingBasis"))}</h3>");
                sb.AppendLine("<table><thead><tr>");
                sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_PreCol_Rank"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Name"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Points"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_White"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Black"))}</th><th>{Esc(LocalizationManager.T("Rpt_PreCol_Diff"))}</th><th>{Esc(LocalizationManager.T("Rpt_PreCol_LastColor"))}</th><th>{Esc(LocalizationManager.T("Rpt_PreCol_ScoreGroup"))}</th>");
                sb.AppendLine("</tr></thead><tbody>");
                int pgr = 0;
                foreach (var ps in preRound.Where(x => !x.Player.IsWithdrawn)
                    .OrderByDescending(x => x.Points).ThenBy(x => x.StartRank))
                {
                    pgr++;
                    int diff = ps.WhiteCount - ps.BlackCount;
                    string diffStr = diff > 0 ? $"+{diff}" : diff.ToString();
                    sb.Append($"<tr><td class='num'>{pgr}</td><td>{Esc(ps.Player.Player.FullName)}</td>");
                    sb.Append($"<td class='num'><b>{ps.Points:0.#}</b></td>");
                    sb.Append($"<td class='num'>{ps.WhiteCount}</td><td class='num'>{ps.BlackCount}</td>");
                    sb.Append($"<td class='num'>{diffStr}</td><td>{Esc(ps.LastColor)}</td>");
                    sb.Append($"<td class='num'>{Esc(string.Format(LocalizationManager.T("Rpt_ScoreGroupFmt"), ps.Points.ToString("0.#")))}</td></tr>");
                    sb.AppendLine();
                }
                sb.AppendLine("</tbody></table>");

                var scoreGroupsList = preRound.Where(s => !s.Player.IsWithdrawn)
                    .GroupBy(s => s.Points).OrderByDescending(g => g.Key).ToList();
                sb.AppendLine($"<h3>{Esc(LocalizationManager.T("Rpt_H_ScoreGroups"))}</h3><div class='info-box'>");
                sb.AppendLine($"<p>{Esc(LocalizationManager.T("Rpt_ScoreGroups_Intro"))}</p>");
                foreach (var grp in scoreGroupsList)
                {
                    var ranked = grp.OrderBy(s => s.StartRank).Select(s => s.Player.Player.LastName);
                    sb.AppendLine($"<p><b>{Esc(string.Format(LocalizationManager.T("Rpt_ScoreGroup_LineFmt"), grp.Key.ToString("0.#"), (object)grp.Count()))}</b> {Esc(string.Join(", ", ranked))}</p>");
                }
                sb.AppendLine("</div>");
            }

            sb.AppendLine($"<h3>{Esc(detailed ? LocalizationManager.T("Rpt_H_GamesDetailed") : LocalizationManager.T("Rpt_H_Games"))}</h3>");
            sb.AppendLine("<table><thead><tr>");
            sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_Board"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_White"))}</th><th>DWZ</th><th>{Esc(LocalizationManager.T("Rpt_Col_Result"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Black"))}</th><th>DWZ</th>");
            if (detailed) sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_PairingBasis"))}</th>");
            sb.AppendLine("</tr></thead><tbody>");

            foreach (var pg in r.Pairings.OrderBy(x => x.BoardNumber))
            {
                var white = Esc(pg.WhitePlayer?.Player?.FullName ?? "–");
                var black = pg.IsBye ? $"<span class='muted'>{Esc(LocalizationManager.T("Common_Bye"))}</span>" : Esc(pg.BlackPlayer?.Player?.FullName ?? "–");
                var wRating = pg.WhitePlayer?.RatingAtStart?.ToString() ?? "–";
                var bRating = pg.IsBye ? "" : (pg.BlackPlayer?.RatingAtStart?.ToString() ?? "–");
                var resultStr = Esc(pg.Result.ToDisplayString());
                string resCls = pg.Result switch
                { GameResult.WhiteWins or GameResult.WhiteWinsForfeit => "res-w",
                  GameResult.BlackWins or GameResult.BlackWinsForfeit => "res-b",
                  GameResult.Draw => "res-d", _ => "" };

                sb.Append($"<tr><td class='num'>{pg.BoardNumber}</td>");
                sb.Append($"<td>{white}</td><td class='num'>{wRating}</td>");
                sb.Append($"<td class='{resCls}'><b>{resultStr}</b></td>");
                sb.Append($"<td>{black}</td><td class='num'>{bRating}</td>");
                if (detailed)
                {
                    var basis = PairingBasis(pg, allPlayers, allRounds, r.RoundNumber);
                    sb.Append($"<td class='basis'>{Esc(basis)}</td>");
                }
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</tbody></table>");
        }

        // Standings
        var standings = players
            .OrderByDescending(tp => tp.Points)
            .ThenByDescending(tp => tp.BuchholzCut1)
            .ThenByDescending(tp => tp.BuchholzFull)
            .ThenByDescending(tp => tp.SonnebornBerger)
            .ThenByDescending(tp => tp.Wins)
            .ToList();

        sb.AppendLine($"<h2>{Esc(LocalizationManager.T("Rpt_H_FinalStandings"))}</h2>");
        sb.AppendLine("<table class='standings'><thead><tr>");
        sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_Rank"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Title"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Name"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Club"))}</th><th>{Esc(ratingSys)}</th>");
        sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_PointsLong"))}</th><th>{Esc(LocalizationManager.T("Porting_Tiebreaker_Buchholz"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Buchholz"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_SoBe"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Wins"))}</th>");
        sb.AppendLine("</tr></thead><tbody>");
        for (int i = 0; i < standings.Count; i++)
        {
            var p = standings[i];
            string rowcls = i switch { 0 => " class='gold'", 1 => " class='silver'", 2 => " class='bronze'", _ => "" };
            sb.Append($"<tr{rowcls}><td class='num'><b>{i + 1}.</b></td>");
            sb.Append($"<td>{Esc(p.Player.Title)}</td>");
            sb.Append($"<td><b>{Esc(p.Player.FullName)}</b></td>");
            sb.Append($"<td>{Esc(p.Player.Club)}</td>");
            sb.Append($"<td class='num'>{p.RatingAtStart?.ToString() ?? "–"}</td>");
            sb.Append($"<td class='pts'><b>{p.Points:0.#}</b></td>");
            sb.Append($"<td class='num'>{p.BuchholzCut1:0.##}</td>");
            sb.Append($"<td class='num'>{p.BuchholzFull:0.##}</td>");
            sb.Append($"<td class='num'>{p.SonnebornBerger:0.##}</td>");
            sb.Append($"<td class='num'>{p.Wins}</td></tr>");
            sb.AppendLine();
        }
        sb.AppendLine("</tbody></table>");

        // Tiebreakers explained
        if (detailed)
        {
            sb.AppendLine($"<div class='info-box'><h3>{Esc(LocalizationManager.T("Rpt_H_TbExplain"))}</h3><ul>");
            sb.AppendLine($"<li><b>{Esc(LocalizationManager.T("Porting_Tiebreaker_Buchholz"))}</b> {Esc(LocalizationManager.T("Rpt_Tb_Explain_Bh"))}</li>");
            sb.AppendLine($"<li><b>{Esc(LocalizationManager.T("Rpt_Tb_BuchholzFull"))}</b> {Esc(LocalizationManager.T("Rpt_Tb_Explain_BhFull"))}</li>");
            sb.AppendLine($"<li><b>{Esc(LocalizationManager.T("Rpt_Col_SoBe"))}</b> {Esc(LocalizationManager.T("Rpt_Tb_Explain_SoBe"))}</li>");
            sb.AppendLine($"<li><b>{Esc(LocalizationManager.T("Rpt_Tb_DoubleBuchholz"))}</b> {Esc(LocalizationManager.T("Rpt_Tb_Explain_Double"))}</li>");
            sb.AppendLine($"<li><b>{Esc(LocalizationManager.T("Rpt_Tb_MedianBuchholz"))}</b> {Esc(LocalizationManager.T("Rpt_Tb_Explain_Median"))}</li>");
            sb.AppendLine($"<li><b>{Esc(LocalizationManager.T("Porting_Tiebreaker_Confrontation"))}</b> {Esc(TiebreakerChain(t))}</li>");
            sb.AppendLine("</ul></div>");
        }

        sb.AppendLine($"<p class='footer'>{Esc(string.Format(LocalizationManager.T("Rpt_Footer_CreatedFmt"), BrandingService.ProductLabel + BrandingService.FooterSuffix, $"{DateTime.Now:dd.MM.yyyy HH:mm}"))}</p>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    private static List<PreRoundPlayerState> ComputePreRoundStates(
        List<TournamentPlayer> allPlayers, List<Round> rounds, int beforeRound)
    {
        var points = allPlayers.ToDictionary(tp => tp.Id, _ => 0.0);
        var whites = allPlayers.ToDictionary(tp => tp.Id, _ => 0);
        var blacks = allPlayers.ToDictionary(tp => tp.Id, _ => 0);
        var lastClr = allPlayers.ToDictionary(tp => tp.Id, _ => "–");

        foreach (var r in rounds.Where(r => r.RoundNumber < beforeRound))
        {
            foreach (var p in r.Pairings)
            {
                if (p.IsBye && p.WhitePlayerId.HasValue && points.ContainsKey(p.WhitePlayerId.Value))
                {
                    points[p.WhitePlayerId.Value] += p.Result.WhiteScore();
                    continue;
                }
                if (p.WhitePlayerId.HasValue && points.ContainsKey(p.WhitePlayerId.Value))
                {
                    int id = p.WhitePlayerId.Value;
                    points[id] += p.Result switch { GameResult.WhiteWins or GameResult.WhiteWinsForfeit => 1.0, GameResult.Draw => 0.5, _ => 0.0 };
                    whites[id]++; lastClr[id] = LocalizationManager.T("Rpt_Color_White");
                }
                if (p.BlackPlayerId.HasValue && points.ContainsKey(p.BlackPlayerId.Value))
                {
                    int id = p.BlackPlayerId.Value;
                    points[id] += p.Result switch { GameResult.BlackWins or GameResult.BlackWinsForfeit => 1.0, GameResult.Draw => 0.5, _ => 0.0 };
                    blacks[id]++; lastClr[id] = LocalizationManager.T("Rpt_Color_Black");
                }
            }
        }
        return allPlayers.Select(tp => new PreRoundPlayerState(
            tp, tp.StartingRank, points[tp.Id], whites[tp.Id], blacks[tp.Id], lastClr[tp.Id])).ToList();
    }

    private static string PairingBasis(Pairing p, List<TournamentPlayer> allPlayers,
        List<Round> rounds, int roundNumber)
    {
        if (p.IsBye) return LocalizationManager.T("Rpt_Basis_Bye");
        if (!p.WhitePlayerId.HasValue || !p.BlackPlayerId.HasValue) return "–";

        var ps = ComputePreRoundStates(allPlayers, rounds, roundNumber);
        var wState = ps.FirstOrDefault(s => s.Player.Id == p.WhitePlayerId.Value);
        var bState = ps.FirstOrDefault(s => s.Player.Id == p.BlackPlayerId.Value);
        if (wState == null || bState == null) return "–";

        string scoreStr = Math.Abs(wState.Points - bState.Points) < 0.1
            ? string.Format(LocalizationManager.T("Rpt_Basis_SameGroupFmt"), wState.Points.ToString("0.#"))
            : string.Format(LocalizationManager.T("Rpt_Basis_GroupVsFmt"), wState.Points.ToString("0.#"), bState.Points.ToString("0.#"));

        int colDiff = wState.WhiteCount - wState.BlackCount;
        int opDiff = bState.WhiteCount - bState.BlackCount;
        string colorStr = colDiff < opDiff
            ? string.Format(LocalizationManager.T("Rpt_Basis_White"), colDiff.ToString("+#;-#;0"), opDiff.ToString("+#;-#;0"))
            : colDiff > opDiff
                ? string.Format(LocalizationManager.T("Rpt_Basis_Black"), bState.Player.Player.LastName)
                : string.Format(LocalizationManager.T("Rpt_Basis_LastColorFmt"), wState.LastColor);

        bool rematch = rounds.Where(r => r.RoundNumber < roundNumber)
            .SelectMany(r => r.Pairings)
            .Any(x => (x.WhitePlayerId == p.WhitePlayerId && x.BlackPlayerId == p.BlackPlayerId) ||
                      (x.WhitePlayerId == p.BlackPlayerId && x.BlackPlayerId == p.WhitePlayerId));
        string rematchStr = rematch ? LocalizationManager.T("Rpt_Basis_Rematch") : "";

        return scoreStr + "; " + colorStr + rematchStr;
    }

    // ── Rating Calculation ────────────────────────────────────────────────────
    private void BtnRating_Click(object sender, RoutedEventArgs e)
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;

        if (!t.IsRated)
        {
            AppDialog.Info(LocalizationManager.T("Exp_NotRatedMsg"), LocalizationManager.T("Exp_NotRatedTitle"));
            return;
        }

        var ratingIsElo = t.RatingSystem == RatingSystem.Fide;
        if (!LicenseService.Instance.IsFeatureEnabled(Feature.DwzCalculation)
            || (ratingIsElo && !LicenseService.Instance.IsFeatureEnabled(Feature.EloCalculation)))
        {
            LicenseUpgradePrompt.Show(
                ratingIsElo ? LocalizationManager.T("Exp_Rating_EloName") : LocalizationManager.T("Exp_Rating_DwzName"),
                ratingIsElo ? LocalizationManager.T("Exp_Rating_EloMsg") : LocalizationManager.T("Exp_Rating_DwzMsg"),
                ratingIsElo ? LicenseEdition.Profi : LicenseEdition.Verein);
            return;
        }

        try
        {
            var allPlayers = _db.TournamentPlayers.Include(tp => tp.Player)
                .Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
                .OrderByDescending(tp => tp.Points)
                .ThenByDescending(tp => tp.BuchholzCut1)
                .ToList();

            var rounds = _db.Rounds.Include(r => r.Pairings)
                .Where(r => r.TournamentId == t.Id)
                .ToList();

            var results = RatingCalculationService.Calculate(t, allPlayers, rounds);

            var win = new RatingResultWindow(t, results) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_RatingFmt"), ex.Message));
        }
    }

    private record PreRoundPlayerState(TournamentPlayer Player, int StartRank,
        double Points, int WhiteCount, int BlackCount, string LastColor);

    private static void RptMeta(StringBuilder sb, string label, string value)
        => sb.AppendLine($"<div class='meta-item'><span class='meta-label'>{Esc(label)}</span><span class='meta-value'>{Esc(value)}</span></div>");

    private static string DateRange(Tournament t)
    {
        if (!t.EndDate.HasValue || t.EndDate.Value.Date == t.StartDate.Date)
            return t.StartDate.ToString("dd.MM.yyyy");
        return $"{t.StartDate:dd.MM.yyyy} – {t.EndDate:dd.MM.yyyy}";
    }

    private static string ModeLabelRpt(Pribeno.Core.Models.TournamentMode m) => m switch
    {
        Pribeno.Core.Models.TournamentMode.Swiss      => LocalizationManager.T("Rpt_Mode_Swiss"),
        Pribeno.Core.Models.TournamentMode.RoundRobin => LocalizationManager.T("Rpt_Mode_RoundRobin"),
        Pribeno.Core.Models.TournamentMode.Knockout   => LocalizationManager.T("Rpt_Mode_Knockout"),
        _ => m.ToString()
    };

    private static string PairingMethodLabel(Pribeno.Core.Models.PairingMethod m) => m switch
    {
        Pribeno.Core.Models.PairingMethod.Dutch                          => LocalizationManager.T("Rpt_PM_Dutch"),
        Pribeno.Core.Models.PairingMethod.Serpentine                     => LocalizationManager.T("Rpt_PM_Serpentine"),
        Pribeno.Core.Models.PairingMethod.Random      => LocalizationManager.T("Rpt_PM_Random"),
        Pribeno.Core.Models.PairingMethod.Manual                         => LocalizationManager.T("Rpt_PM_Manual"),
        _ => m.ToString()
    };

    private static string TiebreakerChain(Tournament t)
    {
        if (t.Tiebreakers == null || t.Tiebreakers.Count == 0)
            return LocalizationManager.T("Rpt_TbChain_Default");
        return string.Join(" → ", t.Tiebreakers.Select(tb => tb switch
        {
            Pribeno.Core.Models.TiebreakerType.BuchholzCut1       => LocalizationManager.T("Rpt_Tb_BuchholzCut1"),
            Pribeno.Core.Models.TiebreakerType.BuchholzFull           => LocalizationManager.T("Rpt_Tb_BuchholzFull"),
            Pribeno.Core.Models.TiebreakerType.BuchholzCut2       => LocalizationManager.T("Rpt_Tb_BuchholzCut2"),
            Pribeno.Core.Models.TiebreakerType.SonnebornBerger    => LocalizationManager.T("Rpt_Tb_SonnebornBerger"),
            Pribeno.Core.Models.TiebreakerType.DirectEncounter    => LocalizationManager.T("Rpt_Tb_DirectEncounter"),
            Pribeno.Core.Models.TiebreakerType.NumberOfWins       => LocalizationManager.T("Rpt_Tb_NumberOfWins"),
            Pribeno.Core.Models.TiebreakerType.BlackGamesPlayed         => LocalizationManager.T("Rpt_Tb_SonnebornBerger"),
            Pribeno.Core.Models.TiebreakerType.BlackGamesWon => LocalizationManager.T(""),
            Pribeno.Core.Models.TiebreakerType.AverageOpponent    => LocalizationManager.T("Rpt_Tb_AverageOpponent"),
            Pribeno.Core.Models.TiebreakerType.AverageOpponentBuchholz => LocalizationManager.T(""),
            Pribeno.Core.Models.TiebreakerType.MedianBuchholz     => LocalizationManager.T("Rpt_Tb_MedianBuchholz"),
            Pribeno.Core.Models.TiebreakerType.DoubleBuchholz     => LocalizationManager.T("Rpt_Tb_DoubleBuchholz"),
            Pribeno.Core.Models.TiebreakerType.Koya => LocalizationManager.T("Rpt_Tb_KoyaSystem"),
            _ => tb.ToString()
        }));
    }

    private static string ReportCss() => @"<style>
*{box-sizing:border-box;margin:0;padding:0}
body{font-family:'Segoe UI',system-ui,sans-serif;background:#f1f5f9;color:#1e293b;padding:32px 48px;line-height:1.5}
h1{font-size:26px;font-weight:700;color:#fff;margin-bottom:2px}
h2{font-size:17px;font-weight:600;color:#1e3a5f;margin:28px 0 10px;padding-bottom:5px;border-bottom:2px solid #cbd5e1}
h3{font-size:14px;font-weight:600;color:#334155;margin:14px 0 7px}
p{margin-bottom:6px}
.rpt-header{display:flex;align-items:center;gap:18px;background:#1e3a5f;color:#fff;padding:22px 28px;border-radius:10px;margin-bottom:24px}
.rpt-icon{font-size:44px;line-height:1}
.rpt-sub{font-size:13px;opacity:.7;margin-top:4px}
.meta-grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(180px,1fr));gap:8px;margin-bottom:24px}
.meta-item{background:#fff;padding:10px 14px;border-radius:6px;border:1px solid #e2e8f0}
.meta-label{display:block;font-size:10px;text-transform:uppercase;letter-spacing:.5px;color:#64748b;margin-bottom:2px}
.meta-value{font-size:13px;font-weight:600;color:#1e293b}
.info-box{background:#fff;border:1px solid #e2e8f0;border-left:4px solid #c8971e;padding:14px 18px;border-radius:6px;margin:10px 0 20px;font-size:13px}
.info-box ol,.info-box ul{padding-left:20px;margin-top:6px}
.info-box li{margin-bottom:4px}
table{border-collapse:collapse;width:100%;background:#fff;border-radius:8px;overflow:hidden;box-shadow:0 1px 3px rgba(0,0,0,.08);margin-bottom:20px;font-size:13px}
thead tr{background:#1e3a5f}
th{color:#fff;padding:9px 12px;text-align:left;font-size:11px;font-weight:600;text-transform:uppercase;letter-spacing:.3px}
td{padding:7px 12px;border-bottom:1px solid #f1f5f9}
tr:last-child td{border-bottom:none}
tr:nth-child(even) td{background:#f8fafc}
.num{text-align:center;font-variant-numeric:tabular-nums}
.pts{font-size:15px;text-align:center}
.basis{font-size:11px;color:#475569;font-style:italic}
.muted{color:#94a3b8;font-style:italic}
.badge-red{background:#fee2e2;color:#dc2626;font-size:10px;padding:2px 6px;border-radius:3px;font-weight:600;margin-left:6px}
.res-w{color:#16a34a;font-size:14px;text-align:center}
.res-b{color:#dc2626;font-size:14px;text-align:center}
.res-d{color:#2563eb;font-size:14px;text-align:center}
.gold td{background:#fef9c3!important}
.silver td{background:#f1f5f9!important}
.bronze td{background:#fef3c7!important}
.footer{margin-top:32px;font-size:11px;color:#94a3b8;text-align:right}
</style>";

    private static string Esc(string s) =>
        (s ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    private static string SanitizeFilename(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
