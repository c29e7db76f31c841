using Pribeno.Core.Models;
using Pribeno.Core.Services;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;
using MahApps.Metro.Controls;

namespace Pribeno.WPF.Views;

public partial class RatingResultWindow : MetroWindow
{
    private readonly Tournament _tournament;
    private readonly List<RatingResultRow> _rows;

    public RatingResultWindow(Tournament tournament,
        List<RatingResult> results)
    {
        InitializeComponent();
        _tournament = tournament;

        string ratingLabel = tournament.RatingSystem == RatingSystem.Fide
            ? "FIDE Elo" : "DWZ";

        TxtTitle.Text = string.Format(
            LocalizationManager.T("RRW_TitleFmt"),
            ratingLabel, tournament.Name);

        TxtSubtitle.Text = string.Format(
            LocalizationManager.T("RRW_SubtitleFmt"),
            tournament.CurrentRound, ratingLabel, $"{DateTime.Today:dd.MM.yyyy}");

        _rows = results.Select((r, i) => new RatingResultRow(r, i + 1)).ToList();
        ResultGrid.ItemsSource = new ObservableCollection<RatingResultRow>(_rows);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // ---- HTML-Listenexport ----

    private void BtnExportHtml_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title            = LocalizationManager.T("RRW_Save_Title"),
            Filter           = LocalizationManager.T("RRW_Save_Filter"),
            InitialDirectory = Pribeno.Data.DatabaseFactory.DefaultDirectory,
            FileName         = SanitizeFilename(_tournament.Name) + LocalizationManager.T("RRW_Save_FileSuffix"),
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            File.WriteAllText(dlg.FileName, BuildHtml(), Encoding.UTF8);
            AppDialog.Info(string.Format(LocalizationManager.T("RRW_Save_OkFmt"), dlg.FileName),
                LocalizationManager.T("RRW_Save_OkTitle"));
        }
        catch (Exception ex)
        {
            AppDialog.Error(ex.Message, null);
        }
    }

    private string BuildHtml()
    {
        string ratingLabel = _tournament.RatingSystem == RatingSystem.Fide ? "FIDE Elo" : "DWZ";
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html lang='de'><head>");
        sb.AppendLine("<meta charset='UTF-8'>");
        sb.AppendLine($"<title>{Esc(string.Format(LocalizationManager.T("RRW_Html_Title_Fmt"), ratingLabel, _tournament.Name))}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:Segoe UI,sans-serif;background:#f1f5f9;color:#1e293b;margin:0;padding:24px}");
        sb.AppendLine("h1{color:#1d4ed8;margin-bottom:4px}");
        sb.AppendLine(".meta{color:#64748b;font-size:13px;margin-bottom:24px}");
        sb.AppendLine("table{border-collapse:collapse;width:100%;background:#fff;border-radius:8px;overflow:hidden;box-shadow:0 1px 3px rgba(0,0,0,.1)}");
        sb.AppendLine("th{background:#1e3a5f;color:#fff;padding:10px 12px;text-align:left;font-size:13px}");
        sb.AppendLine("td{padding:8px 12px;font-size:13px;border-bottom:1px solid #e2e8f0}");
        sb.AppendLine("tr:last-child td{border-bottom:none}");
        sb.AppendLine("tr:nth-child(even) td{background:#f8fafc}");
        sb.AppendLine(".pos{color:#16a34a;font-weight:bold} .neg{color:#dc2626;font-weight:bold}");
        sb.AppendLine(".note{color:#94a3b8;font-style:italic}");
        sb.AppendLine(".disclaimer{margin-top:20px;padding:14px;background:#fff;border-radius:6px;color:#64748b;font-size:12px}");
        sb.AppendLine("</style></head><body>");
        sb.AppendLine($"<h1>{Esc(string.Format(LocalizationManager.T("RRW_Html_Heading"), ratingLabel))}</h1>");
        sb.AppendLine($"<p class='meta'>{Esc(string.Format(LocalizationManager.T("RRW_Html_Meta_Fmt"), _tournament.Name, _tournament.CurrentRound, $"{DateTime.Today:dd.MM.yyyy}"))}</p>");
        sb.AppendLine("<table><thead><tr>");
        sb.AppendLine($"<th>{Esc(LocalizationManager.T("RRW_Col_Place"))}</th><th>{Esc(LocalizationManager.T("RRW_Col_Name"))}</th><th>{Esc(LocalizationManager.T("Team_Col_Club"))}</th><th>{Esc(ratingLabel)}</th><th>{Esc(LocalizationManager.T("RRW_Col_Points"))}</th><th>{Esc(LocalizationManager.T("RRW_Col_Expected"))}</th><th>{Esc(LocalizationManager.T("RRW_Col_Change"))}</th><th>{Esc(LocalizationManager.T("RRW_Col_New"))}</th>");
        sb.AppendLine("</tr></thead><tbody>");

        foreach (var r in _rows)
        {
            string cls = r.RatingChange > 0 ? "pos" : r.RatingChange < 0 ? "neg" : "";
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{r.Place}</td>");
            sb.AppendLine($"<td>{Esc(r.TournamentPlayer.Player.FullName)}</td>");
            sb.AppendLine($"<td>{Esc(r.TournamentPlayer.Player.Club ?? "")}</td>");
            sb.AppendLine($"<td>{r.RatingBeforeDisplay}</td>");
            sb.AppendLine($"<td><b>{r.ActualScoreDisplay}</b></td>");
            sb.AppendLine($"<td>{r.ExpectedScoreDisplay}</td>");
            sb.AppendLine($"<td class='{cls}'>{r.RatingChangeDisplay}</td>");
            sb.AppendLine($"<td><b>{r.RatingAfterDisplay}</b></td>");
            if (!string.IsNullOrEmpty(r.Note))
                sb.AppendLine($"<td class='note'>{Esc(r.Note)}</td>");
            else
                sb.AppendLine("<td></td>");
            sb.AppendLine("</tr>");
        }

        sb.AppendLine("</tbody></table>");
        sb.AppendLine($"<div class='disclaimer'>{Esc(LocalizationManager.T("RRW_Html_Disclaimer"))}</div>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    private static string Esc(string s) =>
        (s ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    private static string SanitizeFilename(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
