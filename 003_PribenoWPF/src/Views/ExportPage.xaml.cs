using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;
using Pribeno.Export;
using Pribeno.Export.Dsb;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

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

    /// <summary>Prüft die Lizenz-Feature-Freigabe; zeigt sonst den Upgrade-Hinweis.</summary>
    private static bool RequireFeature(Feature f, string name, string message, LicenseEdition edition)
    {
        if (LicenseService.Instance.IsFeatureEnabled(f)) return true;
        LicenseUpgradePrompt.Show(name, message, edition);
        return false;
    }

    // ── TRF-Export ────────────────────────────────────────────────────────────
    private void BtnTrf_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireFeature(Feature.TrfExport,
                LocalizationManager.T("Exp_Gate_TrfName"), LocalizationManager.T("Exp_Gate_TrfMsg"),
                LicenseEdition.Championship)) return;
        ExportTrf();
    }

    // ── DSB-Meldungsexport (XML) ──────────────────────────────────────────────
    private void BtnDsbXml_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireFeature(Feature.DsbExport,
                LocalizationManager.T("Exp_Gate_DsbName"), LocalizationManager.T("Exp_Gate_DsbMsg"),
                LicenseEdition.Professional)) return;
        ExportDsbXml();
    }

    // ── HTML-Ergebnisliste ────────────────────────────────────────────────────
    public void ExportHtml()
    {
        if (!RequireFeature(Feature.DataImportExport,
                LocalizationManager.T("Exp_Gate_DataName"), LocalizationManager.T("Exp_Gate_DataMsg"),
                LicenseEdition.Professional)) return;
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
            AppDialog.Info(string.Format(LocalizationManager.T("Export_Msg_SavedPathFmt"), dlg.FileName),
                LocalizationManager.T("Exp_OkTitle"));
        }
        catch (Exception ex) { AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_ExportFmt"), ex.Message)); }
    }

    private string BuildHtml(Tournament t)
    {
        var players = _db.TournamentPlayers
            .Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
            .Include(tp => tp.Player)
            .OrderByDescending(tp => tp.Points)
            .ThenByDescending(tp => tp.BuchholzCut1)
            .ThenByDescending(tp => tp.BuchholzFull)
            .ThenByDescending(tp => tp.SonnebornBerger)
            .ToList();

        var rounds = _db.Rounds
            .Where(r => r.TournamentId == t.Id)
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp.Player)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        var sb = new StringBuilder();
        var lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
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

        // Kopf + Turnier-Metadaten
        sb.AppendLine($"<h1>♟ {Esc(t.Name)}</h1>");
        sb.AppendLine("<p class='meta'>");
        if (!string.IsNullOrWhiteSpace(t.Location)) sb.Append($"{Esc(LocalizationManager.T("Export_Meta_LocationLbl"))} {Esc(t.Location)} &nbsp;|&nbsp; ");
        sb.Append($"{Esc(LocalizationManager.T("Export_Meta_DateLbl"))} {t.StartDate:dd.MM.yyyy}");
        if (!string.IsNullOrWhiteSpace(t.Arbiter)) sb.Append($" &nbsp;|&nbsp; {Esc(LocalizationManager.T("Rpt_Lbl_Arbiter"))} {Esc(t.Arbiter)}");
        sb.Append($" &nbsp;|&nbsp; {Esc(LocalizationManager.T("Export_Meta_ModeLbl"))} {Esc(ModeLabelRpt(t.Mode))}");
        sb.AppendLine("</p>");

        sb.AppendLine($"<h2>{Esc(LocalizationManager.T("Rpt_Standings"))}</h2>");
        sb.AppendLine("<table><thead><tr>");
        sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_Rank"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Title"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Name"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Club"))}</th><th>DWZ</th><th>{Esc(LocalizationManager.T("Rpt_Col_Points"))}</th><th>{Esc(LocalizationManager.T("Porting_Tiebreaker_Buchholz"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_BhFull"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_SoBe"))}</th>");
        sb.AppendLine("</tr></thead><tbody>");
        int rank = 1;
        foreach (var tp in players)
        {
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{rank++}</td>");
            sb.AppendLine($"<td>{Esc(tp.Player.Title)}</td>");
            sb.AppendLine($"<td>{Esc(tp.Player.FullName)}</td>");
            sb.AppendLine($"<td>{Esc(tp.Player.Club)}</td>");
            sb.AppendLine($"<td>{tp.RatingAtStart}</td>");
            sb.AppendLine($"<td><b>{tp.Points:0.#}</b></td>");
            sb.AppendLine($"<td>{tp.BuchholzCut1:0.##}</td>");
            sb.AppendLine($"<td>{tp.BuchholzFull:0.##}</td>");
            sb.AppendLine($"<td>{tp.SonnebornBerger:0.##}</td>");
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</tbody></table>");

        foreach (var r in rounds)
        {
            sb.AppendLine($"<h2>{string.Format(LocalizationManager.T("Rpt_RoundFmt"), r.RoundNumber)}{(r.Date.HasValue ? $" – {r.Date.Value:dd.MM.yyyy}" : "")}</h2>");
            sb.AppendLine("<table><thead><tr>");
            sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_Board"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_White"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Result"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Black"))}</th>");
            sb.AppendLine("</tr></thead><tbody>");
            foreach (var pairing in r.Pairings.OrderBy(p => p.BoardNumber))
            {
                var wName  = pairing.WhitePlayer?.Player.FullName ?? "–";
                var bName  = pairing.IsBye ? "<span class='bye'>" + Esc(LocalizationManager.T("Common_Bye")) + "</span>" : Esc(pairing.BlackPlayer?.Player.FullName ?? "–");
                var result = pairing.Result.ToDisplayString();
                sb.AppendLine($"<tr><td>{pairing.BoardNumber}</td><td>{Esc(wName)}</td><td><b>{Esc(result)}</b></td><td>{bName}</td></tr>");
            }
            sb.AppendLine("</tbody></table>");
        }
        sb.AppendLine($"<p style='color:#94a3b8;font-size:11px'>{Esc(string.Format(LocalizationManager.T("Export_Footer_CreatedFmt"), BrandingService.ProductLabel + BrandingService.FooterSuffix, DateTime.Now.ToString("dd.MM.yyyy HH:mm")))}</p>");
        sb.AppendLine("</body></html>");

        return sb.ToString();
    }

    // ── Excel-Export ──────────────────────────────────────────────────────────
    public void ExportExcel()
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;

        var dlg = new SaveFileDialog
        {
            Title   = LocalizationManager.T("Exp_ExcelTitle"),
            Filter  = LocalizationManager.T("Exp_Filter_Excel"),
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
        catch (Exception ex) { AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_ExcelFmt"), ex.Message)); }
    }

    // ── PDF-Export ────────────────────────────────────────────────────────────
    public void ExportPdf()
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;

        var dlg = new SaveFileDialog
        {
            Title   = LocalizationManager.T("Exp_PdfTitle"),
            Filter  = LocalizationManager.T("Exp_Filter_Pdf"),
            InitialDirectory = DatabaseFactory.DefaultDirectory,
            FileName = SanitizeFilename(t.Name) + LocalizationManager.T("Exp_File_Standings")
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var (players, rounds) = LoadExportData(t);
            PdfExportService.Export(t, players, rounds, dlg.FileName);
            if (AppDialog.Confirm(string.Format(LocalizationManager.T("Export_Msg_SavedOpenPdfFmt"), dlg.FileName), LocalizationManager.T("Exp_OkTitle")))
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_PdfFmt"), ex.Message)); }
    }

    private (List<TournamentPlayer> players, List<Round> rounds) LoadExportData(Tournament t)
    {
        var players = _db.TournamentPlayers
            .Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
            .Include(tp => tp.Player)
            .OrderByDescending(tp => tp.Points)
            .ThenByDescending(tp => tp.BuchholzCut1)
            .ThenByDescending(tp => tp.BuchholzFull)
            .ThenByDescending(tp => tp.SonnebornBerger)
            .ToList();

        var rounds = _db.Rounds
            .Where(r => r.TournamentId == t.Id)
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp.Player)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        return (players, rounds);
    }

    // ── TRF-Export ────────────────────────────────────────────────────────────
    public void ExportTrf()
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;

        var dlg = new SaveFileDialog
        {
            Title = LocalizationManager.T("Exp_TrfTitle"),
            Filter = LocalizationManager.T("Exp_Filter_Trf"),
            InitialDirectory = DatabaseFactory.DefaultDirectory,
            FileName = (SanitizeFilename(t.Name)) ?? ""
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var players = _db.TournamentPlayers
                .Where(tp => tp.TournamentId == t.Id)
                .Include(tp => tp.Player)
                .OrderBy(tp => tp.StartingRank)
                .ToList();

            var rounds = _db.Rounds
                .Where(r => r.TournamentId == t.Id)
                .Include(r => r.Pairings)
                .OrderBy(r => r.RoundNumber)
                .ToList();

            TrfExportService.Export(t, players, rounds, dlg.FileName);
            AppDialog.Info(string.Format(LocalizationManager.T("Export_Msg_SavedFmt"), dlg.FileName), LocalizationManager.T("Exp_OkTitle"));
        }
        catch (Exception ex) { AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_ExportFmt"), ex.Message)); }
    }

    // ── DSB-Meldung (XML) ────────────────────────────────────────────────────

    /// <summary>
    /// Baut den typisierten Meldungs-Input, validiert ihn (blockiert bei harten Fehlern!) und
    /// schreibt die DSB-XML-Meldedatei.
    /// </summary>
    public void ExportDsbXml()
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;

        try
        {
            var input = DsbOnlineReportFlow.BuildInput(_db, t);

            var result = DwzReportValidator.Validate(input);
            if (!result.IsValid)
            {
                AppDialog.Warn(LocalizationManager.T("Exp_Dsb_ErrHeader") + "\n\n" +
                    DsbOnlineReportFlow.FormatIssues(result.Errors),
                    LocalizationManager.T("Exp_DsbTitle"));
                return;
            }
            if (result.Warnings.Count > 0 && !AppDialog.Confirm(
                    LocalizationManager.T("Exp_Dsb_WarnHeader") + "\n\n" +
                    DsbOnlineReportFlow.FormatIssues(result.Warnings) + "\n\n" +
                    LocalizationManager.T("Exp_Dsb_ContinueQuestion"),
                    LocalizationManager.T("Exp_DsbTitle")))
                return;

            // Turnier-UUID bei erstmaliger Meldung festschreiben
            if (string.IsNullOrWhiteSpace(t.DsbTournamentUuid))
            {
                t.DsbTournamentUuid = Guid.NewGuid().ToString();
                _db.SaveChanges();
            }

            var dlg = new SaveFileDialog
            {
                Title = LocalizationManager.T("Exp_DsbTitle"),
                Filter = LocalizationManager.T("Exp_Filter_Dsb"),
                InitialDirectory = DatabaseFactory.DefaultDirectory,
                FileName = SanitizeFilename(t.Name) + LocalizationManager.T("Exp_File_DwzReport")
            };
            if (dlg.ShowDialog() != true) return;

            DsbXmlExportService.Export(input, dlg.FileName);
            AppDialog.Info(string.Format(LocalizationManager.T("Export_Msg_SavedFmt"), dlg.FileName), LocalizationManager.T("Exp_OkTitle"));
        }
        catch (Exception ex) { AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_ExportFmt"), ex.Message)); }
    }

    // ── DSB online einreichen ──────────────────────

    private async void BtnDsbOnline_Click(object sender, RoutedEventArgs e)
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;
        await DsbOnlineReportFlow.RunAsync(_db, t);
        UpdateDsbOnlineUi();
    }

    private void UpdateDsbOnlineUi()
    {
        var t = _db.Tournaments.FirstOrDefault();
        bool canSubmit = DsbSubmissionService.CanSubmit;
        BtnDsbOnline.Visibility = canSubmit ? Visibility.Visible : Visibility.Collapsed;
        TxtDsbSubmitted.Visibility = canSubmit && t?.DsbSubmittedAtUtc.HasValue == true
            ? Visibility.Visible : Visibility.Collapsed;
        if (t?.DsbSubmittedAtUtc is { } at)
            TxtDsbSubmitted.Text = string.Format(
                LocalizationManager.T("Export_Msg_SubmittedAtFmt"),
                at.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
    }

    // ── Turnierbericht (HTML) ─────────────────────────────────────────────────

    /// <summary>Schreibt den kompletten Turnierbericht als HTML.</summary>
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
            FileName = SanitizeFilename(t.Name) + LocalizationManager.T("Exp_File_Report"),
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            File.WriteAllText(dlg.FileName, BuildTournamentReport(t, detailed), System.Text.Encoding.UTF8);
            AppDialog.Info(string.Format(LocalizationManager.T("Exp_Ok_ReportFmt"), dlg.FileName), LocalizationManager.T("Exp_OkTitle"));
        }
        catch (Exception ex) { AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_GenericFmt"), ex.Message)); }
    }

    /// <summary>
    /// Baut den Turnierbericht als komplettes HTML-Dokument
    /// (Vor-Runden-Zustand, Pairing-Basis, Tiebreaker).
    /// </summary>
    private string BuildTournamentReport(Tournament t, bool detailed)
    {
        var allPlayersAll = _db.TournamentPlayers
            .Where(tp => tp.TournamentId == t.Id)
            .Include(tp => tp.Player)
            .OrderBy(tp => tp.StartingRank)
            .ToList();

        var allRounds = _db.Rounds
            .Where(r => r.TournamentId == t.Id)
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp!.Player)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        var allPlayers = allPlayersAll.Where(tp => !tp.IsWithdrawn).ToList();

        string ratingSystem = t.RatingSystem == RatingSystem.Elo ? "Elo" : "DWZ";

        var sb = new System.Text.StringBuilder();
        var lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        sb.AppendLine($"<!DOCTYPE html><html lang='{lang}'><head><meta charset='UTF-8'>");
        sb.AppendLine($"<title>{Esc(string.Format(LocalizationManager.T("Rpt_DocTitleFmt"), t.Name))}</title>");
        sb.AppendLine(ReportCss());
        sb.AppendLine("</head><body>");

        // ── Kopfzeile ──
        sb.AppendLine("<div class='rpt-header'>");
        sb.AppendLine("<div class='rpt-icon'>♟</div><div>");
        sb.AppendLine($"<h1>{Esc(t.Name)}</h1>");
        sb.AppendLine($"<p class='rpt-sub'>{Esc(LocalizationManager.T("Rpt_OfficialReport"))} &nbsp;·&nbsp; {Esc(detailed ? LocalizationManager.T("Rpt_AnalysisPro") : LocalizationManager.T("Rpt_AnalysisStd"))}</p>");
        sb.AppendLine("</div></div>");

        // ── Turnier-Infos ──
        sb.AppendLine("<div class='meta-grid'>");
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Date"), DateRange(t));
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Venue"), t.Location ?? "–");
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Mode"), ModeLabelRpt(t.Mode));
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_PairingSystem"), PairingMethodLabel(t.PairingMethod));
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Rounds"), $"{t.CurrentRound} / {t.TotalRounds}");
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Arbiter"), t.Arbiter ?? "–");
        if (!string.IsNullOrWhiteSpace(t.Organizer)) RptMeta(sb, LocalizationManager.T("Rpt_Meta_Organizer"), t.Organizer);
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Rating"), t.IsRated ? string.Format(LocalizationManager.T("Rpt_RatedFmt"), t.RatingSystem == RatingSystem.Elo ? "FIDE Elo" : "DWZ") : LocalizationManager.T("Rpt_NotRated"));
        RptMeta(sb, LocalizationManager.T("Rpt_Meta_Participants"), string.Format(LocalizationManager.T("Rpt_PlayersFmt"), allPlayers.Count));
        sb.AppendLine("</div>");

        // ── Turnierregeln & Tiebreaker (nur Analyse PRO) ──
        if (detailed)
        {
            sb.AppendLine($"<h2>{Esc(LocalizationManager.T("Rpt_H_Regulation"))}</h2><div class='info-box'>");
            sb.AppendLine($"<p><b>{Esc(LocalizationManager.T("Rpt_H_PairingSystem"))}</b> {Esc(PairingMethodLabel(t.PairingMethod))}</p>");
            sb.AppendLine($"<p><b>{Esc(LocalizationManager.T("Rpt_H_Tiebreaker"))}</b> {Esc(TiebreakerChain(t))}</p>");
            sb.AppendLine($"<p><b>{Esc(LocalizationManager.T("Rpt_H_PointValues"))}</b> {Esc(t.ByeValue >= 1 ? LocalizationManager.T("Rpt_ByeFull") : LocalizationManager.T("Rpt_ByeHalf"))}</p>");
            if (t.ClubProtection)
                sb.AppendLine($"<p><b>{Esc(LocalizationManager.T("Rpt_Lbl_ClubProtection"))}</b> {Esc(string.Format(LocalizationManager.T("Rpt_ClubProt_ActiveFmt"), t.ClubProtectionRounds == 0 ? LocalizationManager.T("Rpt_ClubProt_All") : (object)t.ClubProtectionRounds))}</p>");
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

        // ── Startrangliste ──
        sb.AppendLine($"<h2>{Esc(LocalizationManager.T("Rpt_H_StartList"))}</h2>");
        sb.AppendLine("<table><thead><tr>");
        sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_No"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Title"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Name"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Club"))}</th><th>{Esc(ratingSystem)}</th>");
        sb.AppendLine("</tr></thead><tbody>");
        foreach (var tp in allPlayersAll)
        {
            string rowClass = tp.IsWithdrawn ? " class='muted'" : "";
            sb.Append($"<tr{rowClass}><td class='num'>{tp.StartingRank}</td>");
            sb.Append($"<td>{Esc(tp.Player.Title)}</td>");
            sb.Append($"<td>{Esc(tp.Player.FullName)}");
            if (tp.IsWithdrawn) sb.Append($" <span class='badge-red'>{Esc(LocalizationManager.T("Rpt_Withdrawn"))}</span>");
            sb.Append("</td>");
            sb.Append($"<td>{Esc(tp.Player.Club)}</td>");
            sb.Append($"<td class='num'>{tp.RatingAtStart?.ToString() ?? "–"}</td></tr>");
            sb.AppendLine();
        }
        sb.AppendLine("</tbody></table>");

        // ── Runden ──
        foreach (var round in allRounds)
        {
            sb.AppendLine($"<h2>{string.Format(LocalizationManager.T("Rpt_RoundFmt"), round.RoundNumber)}{(round.Date.HasValue ? $" – {round.Date.Value:dd.MM.yyyy}" : "")}</h2>");

            if (detailed && round.RoundNumber > 1)
            {
                var preStates = ComputePreRoundStates(allPlayersAll, allRounds, round.RoundNumber);
                sb.AppendLine($"<h3>{Esc(LocalizationManager.T("Rpt_H_PairingBasis"))}</h3>");
                sb.AppendLine("<table><thead><tr>");
                sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_PreCol_Rank"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Name"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Points"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_White"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Black"))}</th><th>{Esc(LocalizationManager.T("Rpt_PreCol_Diff"))}</th><th>{Esc(LocalizationManager.T("Rpt_PreCol_LastColor"))}</th><th>{Esc(LocalizationManager.T("Rpt_PreCol_ScoreGroup"))}</th>");
                sb.AppendLine("</tr></thead><tbody>");
                int shown = 0;
                foreach (var ps in preStates.Where(x => !x.Player.IsWithdrawn).OrderByDescending(x => x.Points).ThenBy(x => x.StartRank))
                {
                    shown++;
                    int diff = ps.WhiteCount - ps.BlackCount;
                    string diffStr = diff > 0 ? $"+{diff}" : diff.ToString();
                    sb.Append($"<tr><td class='num'>{shown}</td>");
                    sb.Append($"<td>{Esc(ps.Player.Player.FullName)}</td>");
                    sb.Append($"<td class='num'><b>{ps.Points:0.#}</b></td>");
                    sb.Append($"<td class='num'>{ps.WhiteCount}</td><td class='num'>{ps.BlackCount}</td>");
                    sb.Append($"<td class='num'>{diffStr}</td>");
                    sb.Append($"<td>{Esc(ps.LastColor)}</td>");
                    sb.Append($"<td class='num'>{Esc(string.Format(LocalizationManager.T("Rpt_ScoreGroupFmt"), ps.Points.ToString("0.#")))}</td></tr>");
                    sb.AppendLine();
                }
                sb.AppendLine("</tbody></table>");

                var groups = preStates.Where(s => !s.Player.IsWithdrawn).OrderByDescending(s => s.Points)
                    .GroupBy(s => s.Points).ToList();
                sb.AppendLine($"<h3>{Esc(LocalizationManager.T("Rpt_H_ScoreGroups"))}</h3><div class='info-box'>");
                sb.AppendLine($"<p>{Esc(LocalizationManager.T("Rpt_ScoreGroups_Intro"))}</p>");
                foreach (var grp in groups)
                {
                    var names = string.Join(", ", grp.OrderBy(s => s.StartRank).Select(s => s.Player.Player.LastName));
                    sb.AppendLine($"<p><b>{Esc(string.Format(LocalizationManager.T("Rpt_ScoreGroup_LineFmt"), grp.Key.ToString("0.#"), grp.Count()))}</b> {Esc(names)}</p>");
                }
                sb.AppendLine("</div>");
            }

            sb.AppendLine($"<h3>{Esc(detailed ? LocalizationManager.T("Rpt_H_GamesDetailed") : LocalizationManager.T("Rpt_H_Games"))}</h3>");
            sb.AppendLine("<table><thead><tr>");
            sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_Board"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_White"))}</th><th>DWZ</th><th>{Esc(LocalizationManager.T("Rpt_Col_Result"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Black"))}</th><th>DWZ</th>");
            if (detailed) sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_PairingBasis"))}</th>");
            sb.AppendLine("</tr></thead><tbody>");

            foreach (var p in round.Pairings.OrderBy(x => x.BoardNumber))
            {
                string wName = Esc(p.WhitePlayer?.Player?.FullName ?? "–");
                string wRat  = p.WhitePlayer?.RatingAtStart?.ToString() ?? "–";
                string bName = p.IsBye ? $"<span class='muted'>{Esc(LocalizationManager.T("Common_Bye"))}</span>" : Esc(p.BlackPlayer?.Player?.FullName ?? "–");
                string bRat  = !p.IsBye ? (p.BlackPlayer?.RatingAtStart?.ToString() ?? "–") : "";
                string res   = Esc(p.Result.ToDisplayString());
                string resClass = p.Result switch {
                    GameResult.WhiteWins or GameResult.WhiteWin => "res-w",
                    GameResult.BlackWins or GameResult.BlackWin => "res-b",
                    GameResult.Draw => "res-d",
                    _ => "" };
                sb.Append($"<tr><td class='num'>{p.BoardNumber}</td>");
                sb.Append($"<td>{wName}</td><td class='num'>{wRat}</td>");
                sb.Append($"<td class='{resClass}'><b>{res}</b></td>");
                sb.Append($"<td>{bName}</td><td class='num'>{bRat}</td>");
                if (detailed)
                {
                    string basis = PairingBasis(p, allPlayersAll, allRounds, round.RoundNumber);
                    sb.Append($"<td class='basis'>{Esc(basis)}</td>");
                }
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</tbody></table>");
        }

        // ── Endergebnis ──
        var sorted = allPlayers.OrderByDescending(tp => tp.Points)
            .ThenByDescending(tp => tp.BuchholzCut1)
            .ThenByDescending(tp => tp.BuchholzFull)
            .ThenByDescending(tp => tp.SonnebornBerger)
            .ThenByDescending(tp => tp.Wins)
            .ToList();
        sb.AppendLine($"<h2>{Esc(LocalizationManager.T("Rpt_H_FinalStandings"))}</h2>");
        sb.AppendLine("<table class='standings'><thead><tr>");
        sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_Rank"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Title"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Name"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Club"))}</th><th>{Esc(ratingSystem)}</th>");
        sb.AppendLine($"<th>{Esc(LocalizationManager.T("Rpt_Col_PointsLong"))}</th><th>{Esc(LocalizationManager.T("Porting_Tiebreaker_Buchholz"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Buchholz"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_SoBe"))}</th><th>{Esc(LocalizationManager.T("Rpt_Col_Wins"))}</th>");
        sb.AppendLine("</tr></thead><tbody>");
        for (int i = 0; i < sorted.Count; i++)
        {
            var tp = sorted[i];
            string rowClass = i == 0 ? " class='gold'" : i == 1 ? " class='silver'" : i == 2 ? " class='bronze'" : "";
            sb.Append($"<tr{rowClass}><td class='num'><b>{i + 1}.</b></td>");
            sb.Append($"<td>{Esc(tp.Player.Title)}</td>");
            sb.Append($"<td><b>{Esc(tp.Player.FullName)}</b></td>");
            sb.Append($"<td>{Esc(tp.Player.Club)}</td>");
            sb.Append($"<td class='num'>{tp.RatingAtStart?.ToString() ?? "–"}</td>");
            sb.Append($"<td class='pts'><b>{tp.Points:0.#}</b></td>");
            sb.Append($"<td class='num'>{tp.BuchholzCut1:0.##}</td>");
            sb.Append($"<td class='num'>{tp.BuchholzFull:0.##}</td>");
            sb.Append($"<td class='num'>{tp.SonnebornBerger:0.##}</td>");
            sb.Append($"<td class='num'>{tp.Wins}</td></tr>");
            sb.AppendLine();
        }
        sb.AppendLine("</tbody></table>");

        // ── TB-Erklärung ──
        if (detailed)
        {
            sb.AppendLine($"<div class='info-box'><h3>{Esc(LocalizationManager.T("Rpt_H_TbExplain"))}</h3><ul>");
            sb.AppendLine($"<li><b>{Esc(LocalizationManager.T("Porting_Tiebreaker_Buchholz"))}:</b> {Esc(LocalizationManager.T("Rpt_Tb_Explain_Bh"))}</li>");
            sb.AppendLine($"<li><b>{Esc(LocalizationManager.T("Rpt_Tb_BuchholzFull"))}:</b> {Esc(LocalizationManager.T("Rpt_Tb_Explain_BhFull"))}</li>");
            sb.AppendLine($"<li><b>{Esc(LocalizationManager.T("Rpt_Col_SoBe"))}:</b> {Esc(LocalizationManager.T("Rpt_Tb_Explain_SoBe"))}</li>");
            sb.AppendLine($"<li><b>{Esc(LocalizationManager.T("Rpt_Tb_DoubleBuchholz"))}:</b> {Esc(LocalizationManager.T("Rpt_Tb_Explain_Double"))}</li>");
            sb.AppendLine($"<li><b>{Esc(LocalizationManager.T("Rpt_Tb_MedianBuchholz"))}:</b> {Esc(LocalizationManager.T("Rpt_Tb_Explain_Median"))}</li>");
            sb.AppendLine($"<li><b>{Esc(LocalizationManager.T("Rpt_Tb_AverageOpponent"))}:</b> {Esc(LocalizationManager.T("Rpt_Tb_Explain_AvgOpp"))}</li>");
            sb.AppendLine($"<li><b>{Esc(LocalizationManager.T("Porting_Tiebreaker_Confrontation"))}:</b> {Esc(TiebreakerChain(t))}</li>");
            sb.AppendLine("</ul></div>");
        }

        sb.AppendLine($"<p class='footer'>{Esc(string.Format(LocalizationManager.T("Rpt_Footer_CreatedFmt"), BrandingService.ProductLabel + BrandingService.FooterSuffix, DateTime.Now.ToString("dd.MM.yyyy HH:mm")))}</p>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    // ── Hilfsmethoden: Pairing-Basis ──────────────────────────────────────────

    private record PreRoundPlayerState(
        TournamentPlayer Player, int StartRank, double Points,
        int WhiteCount, int BlackCount, string LastColor);

    private static List<PreRoundPlayerState> ComputePreRoundStates(
        List<TournamentPlayer> allPlayers, List<Round> rounds, int beforeRound)
    {
        var points      = allPlayers.ToDictionary(p => p.Id, _ => 0.0);
        var whites      = allPlayers.ToDictionary(p => p.Id, _ => 0);
        var blacks      = allPlayers.ToDictionary(p => p.Id, _ => 0);
        var lastClr     = allPlayers.ToDictionary(p => p.Id, _ => "–");

        foreach (var round in rounds.Where(r => r.RoundNumber < beforeRound))
        {
            foreach (var p in round.Pairings)
            {
                if (p.IsBye)
                {
                    if (p.WhitePlayerId.HasValue && points.ContainsKey(p.WhitePlayerId.Value))
                    { points[p.WhitePlayerId.Value] += p.Result.WhiteScore(); continue; }
                }
                if (p.WhitePlayerId.HasValue && points.ContainsKey(p.WhitePlayerId.Value))
                {
                    int w = p.WhitePlayerId.Value;
                    points[w] += p.Result switch { GameResult.WhiteWins or GameResult.WhiteWin => 1.0, GameResult.Draw => 0.5, _ => 0.0 };
                    whites[w]++; lastClr[w] = LocalizationManager.T("Rpt_Color_White");
                }
                if (p.BlackPlayerId.HasValue && points.ContainsKey(p.BlackPlayerId.Value))
                {
                    int b = p.BlackPlayerId.Value;
                    points[b] += p.Result switch { GameResult.BlackWins or GameResult.BlackWin => 1.0, GameResult.Draw => 0.5, _ => 0.0 };
                    blacks[b]++; lastClr[b] = LocalizationManager.T("Rpt_Color_Black");
                }
            }
        }

        return allPlayers.Select(tp => new PreRoundPlayerState(
            tp, tp.StartingRank, points[tp.Id], whites[tp.Id], blacks[tp.Id], lastClr[tp.Id])).ToList();
    }

    private static string PairingBasis(Pairing p, List<TournamentPlayer> allPlayers, List<Round> rounds, int roundNumber)
    {
        if (p.IsBye) return LocalizationManager.T("Rpt_Basis_Bye");
        if (!p.WhitePlayerId.HasValue || !p.BlackPlayerId.HasValue) return "–";

        var s   = ComputePreRoundStates(allPlayers, rounds, roundNumber);
        var wSt = s.FirstOrDefault(x => x.Player.Id == p.WhitePlayerId!.Value);
        var bSt = s.FirstOrDefault(x => x.Player.Id == p.BlackPlayerId!.Value);
        if (wSt == null || bSt == null) return "–";

        string scoreGroup = Math.Abs(wSt.Points - bSt.Points) < 0.1
            ? string.Format(LocalizationManager.T("Rpt_Basis_SameGroupFmt"), wSt.Points.ToString("0.#"))
            : string.Format(LocalizationManager.T("Rpt_Basis_GroupVsFmt"), wSt.Points.ToString("0.#"), bSt.Points.ToString("0.#"));

        int wDiff = wSt.WhiteCount - wSt.BlackCount;
        int bDiff = bSt.WhiteCount - bSt.BlackCount;
        string colorPart = wDiff < bDiff
            ? string.Format(LocalizationManager.T("Rpt_Basis_White"), wDiff.ToString("+#;-#;0"), bDiff.ToString("+#;-#;0"))
            : wDiff > bDiff
            ? string.Format(LocalizationManager.T("Rpt_Basis_Black"), bSt.Player.Player.LastName)
            : string.Format(LocalizationManager.T("Rpt_Basis_LastColorFmt"), wSt.LastColor);

        bool rematch = rounds.Where(r => r.RoundNumber < roundNumber)
                             .SelectMany(r => r.Pairings)
                             .Any(x => (x.WhitePlayerId == p.WhitePlayerId && x.BlackPlayerId == p.BlackPlayerId) ||
                                       (x.WhitePlayerId == p.BlackPlayerId && x.BlackPlayerId == p.WhitePlayerId));
        return $"{scoreGroup}; {colorPart}{(rematch ? LocalizationManager.T("Rpt_Basis_Rematch") : "")}";
    }

    // ── Turnier-Rating (Simulation) ──────────────────────────────────────────

    private void BtnRating_Click(object sender, RoutedEventArgs e)
    {
        var t = _db.Tournaments.FirstOrDefault();
        if (t == null) return;

        if (!t.IsRated)
        {
            AppDialog.Info(
                LocalizationManager.T("Exp_NotRatedMsg"),
                LocalizationManager.T("Exp_NotRatedTitle"));
            return;
        }

        bool isElo = t.RatingSystem == RatingSystem.Elo;
        // Turnierrating braucht das Integrationspaket der jeweiligen Wertungszahl
        if (!LicenseService.Instance.IsFeatureEnabled(Feature.RatingCalculation) ||
            (isElo && !LicenseService.Instance.IsFeatureEnabled(Feature.EloRatingIntegration)))
        {
            LicenseUpgradePrompt.Show(
                isElo
                    ? LocalizationManager.T("Exp_Rating_EloName")
                    : LocalizationManager.T("Exp_Rating_DwzName"),
                isElo
                    ? LocalizationManager.T("Exp_Rating_EloMsg")
                    : LocalizationManager.T("Exp_Rating_DwzMsg"),
                isElo ? LicenseEdition.Championship : LicenseEdition.Professional);
            return;
        }

        try
        {
            var players = _db.TournamentPlayers
                .Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
                .Include(tp => tp.Player)
                .OrderByDescending(tp => tp.Points)
                .ThenByDescending(tp => tp.BuchholzCut1)
                .ToList();

            var rounds = _db.Rounds
                .Where(r => r.TournamentId == t.Id)
                .Include(r => r.Pairings)
                .ToList();

            var results = RatingCalculationService.Calculate(t, players, rounds);

            var win = new RatingResultWindow(t, results)
            {
                Owner = Window.GetWindow(this)
            };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_RatingFmt"), ex.Message));
        }
    }

    private static void RptMeta(StringBuilder sb, string label, string value)
        => sb.AppendLine($"<div class='meta-item'><span class='meta-label'>{Esc(label)}</span><span class='meta-value'>{Esc(value)}</span></div>");

    private static string DateRange(Tournament t)
        => t.EndDate.HasValue && t.EndDate.Value.Date != t.StartDate.Date
            ? $"{t.StartDate:dd.MM.yyyy} – {t.EndDate:dd.MM.yyyy}"
            : t.StartDate.ToString("dd.MM.yyyy");

    private static string ModeLabelRpt(TournamentMode m) => m switch
    {
        TournamentMode.Swiss => LocalizationManager.T("Rpt_Mode_Swiss"),
        TournamentMode.RoundRobin => LocalizationManager.T("Rpt_Mode_RoundRobin"),
        TournamentMode.Knockout => LocalizationManager.T("Rpt_Mode_Knockout"),
        _ => m.ToString()
    };

    private static string PairingMethodLabel(PairingMethod m) => m switch
    {
        PairingMethod.Dutch => LocalizationManager.T("Rpt_PM_Dutch"),
        PairingMethod.Serpentine => LocalizationManager.T("Rpt_PM_Serpentine"),
        PairingMethod.Random => LocalizationManager.T("Rpt_PM_Random"),
        PairingMethod.Manual => LocalizationManager.T("Rpt_PM_Manual"),
        _ => m.ToString()
    };

    private static string TiebreakerChain(Tournament t)
    {
        if (t.Tiebreakers == null || t.Tiebreakers.Count == 0)
            return LocalizationManager.T("Rpt_TbChain_Default");
        return string.Join(" → ", t.Tiebreakers.Select(tb => tb switch
        {
            TiebreakerType.BuchholzCut1 => LocalizationManager.T("Rpt_Tb_BuchholzCut1"),
            TiebreakerType.BuchholzFull => LocalizationManager.T("Rpt_Tb_BuchholzFull"),
            TiebreakerType.BuchholzCut2 => LocalizationManager.T("Rpt_Tb_BuchholzCut2"),
            TiebreakerType.SonnebornBerger => LocalizationManager.T("Rpt_Tb_SonnebornBerger"),
            TiebreakerType.DirectEncounter => LocalizationManager.T("Rpt_Tb_DirectEncounter"),
            TiebreakerType.NumberOfWins => LocalizationManager.T("Rpt_Tb_NumberOfWins"),
            TiebreakerType.Sonneborn => LocalizationManager.T("Rpt_Tb_SonnebornBerger"),
            TiebreakerType.Koya => LocalizationManager.T("Rpt_Tb_KoyaSystem"),
            TiebreakerType.AverageOpponent => LocalizationManager.T("Rpt_Tb_AverageOpponent"),
            TiebreakerType.Performance => LocalizationManager.T("Rpt_Tb_Performance"),
            TiebreakerType.MedianBuchholz => LocalizationManager.T("Rpt_Tb_MedianBuchholz"),
            TiebreakerType.DoubleBuchholz => LocalizationManager.T("Rpt_Tb_DoubleBuchholz"),
            TiebreakerType.Progressive => LocalizationManager.T("Rpt_Tb_Progressive"),
            _ => tb.ToString()
        }));
    }

    /// <summary>CSS-Stil für den Turnierbericht.</summary>
    private static string ReportCss() =>
        @"<style>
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

    private static string Esc(string s)
        => (s ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    private static string SanitizeFilename(string name)
        => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
