using System;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.Export;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Views;

namespace Pribeno.WPF.Services;

/// <summary>
/// Uniform document-PDF pipeline: one license gate (the central Pdf feature), one file dialog with a sanitized
/// tournament-name stem, an open-after-save prompt, and one localized error message.
/// </summary>
public static class PdfDocumentExports
{
    /// <summary>Runs a paired Print / Save-as-PDF choice: Print → <paramref name="print"/>,
    /// Save as PDF → <paramref name="pdf"/>.</summary>
    public static void PrintOrPdf(Action print, Action pdf)
    {
        var choice = AppDialog.Choose(
            LocalizationManager.T("PoP_Question"),
            LocalizationManager.T("PoP_Title"),
            LocalizationManager.T("PoP_Print"),
            LocalizationManager.T("PoP_Pdf"),
            AppDialogType.Info);
        if (choice == AppDialogChoice.Primary) SafeRun(print);
        else if (choice == AppDialogChoice.Secondary) SafeRun(pdf);
    }

    /// <summary>Runs an action and shows a localized error message if it fails.</summary>
    public static void SafeRun(Action action)
    {
        try { action(); }
        catch (Exception ex) { AppDialog.Error(string.Format(LocalizationManager.T("Print_Err_Fmt"), ex.Message)); }
    }

    public static void ExportPairingsPdf(AppDbContext db, int roundNumber)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t is null || !GatePdf()) return;
        var round = db.Rounds
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp.Player)
            .FirstOrDefault(r => r.TournamentId == t.Id && r.RoundNumber == roundNumber);
        if (round is null) return;
        Save(t, string.Format(LocalizationManager.T("Exp_File_PairingsFmt"), roundNumber), path => PdfExportService.ExportPairingsPdf(t, round, path));
    }

    public static void ExportAllPairingsPdf(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t is null || t.CurrentRound == 0) return;
        if (!GatePdf()) return;
        if (!LicenseService.Instance.IsFeatureEnabled(Feature.PrintAllRounds))
        {
            LicenseUpgradePrompt.Show(LocalizationManager.T("Exp_Gate_PrintAllName"),
                LocalizationManager.T("Exp_Gate_PrintAllMsg"), requiredEdition: LicenseEdition.Verein);
            return;
        }
        var rounds = db.Rounds
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp.Player)
            .Where(r => r.TournamentId == t.Id).OrderBy(r => r.RoundNumber).ToList();
        Save(t, LocalizationManager.T("Exp_File_AllPairings"), path => PdfExportService.ExportAllPairingsPdf(t, rounds, path));
    }

    public static void ExportStandingsPdf(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t is null || !GatePdf()) return;
        var standings = db.TournamentPlayers.Include(tp => tp.Player).Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn).OrderByDescending(tp => tp.Points).ThenByDescending(tp => tp.BuchholzCut1).ThenByDescending(tp => tp.BuchholzFull).ThenByDescending(tp => tp.SonnebornBerger).ToList();
        Save(t, LocalizationManager.T("Exp_File_Standings"), path => PdfExportService.ExportStandingsPdf(t, standings, path));
    }

    public static void ExportCrossTablePdf(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t is null || !GatePdf()) return;
        var players = db.TournamentPlayers.Include(tp => tp.Player).Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
            .OrderByDescending(tp => tp.Points).ThenByDescending(tp => tp.BuchholzCut1).ThenBy(tp => tp.StartingRank).ToList();
        var pairings = db.Rounds.Include(r => r.Pairings).Where(r => r.TournamentId == t.Id).SelectMany(r => r.Pairings)
            .Where(p => p.Result != GameResult.Ongoing && p.Result != GameResult.Bye && p.Result != GameResult.HalfPointBye).ToList();
        Save(t, LocalizationManager.T("Exp_File_CrossTable"), path => PdfExportService.ExportCrossTablePdf(t, players, pairings, path));
    }

    public static void ExportPlayerListPdf(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t is null || !GatePdf()) return;
        var players = db.TournamentPlayers.Include(tp => tp.Player).Where(tp => tp.TournamentId == t.Id).OrderBy(tp => tp.StartingRank).ToList();
        Save(t, LocalizationManager.T("Exp_File_Players"), path => PdfExportService.ExportPlayerListPdf(t, players, path));
    }

    public static void ExportTeamPairingsPdf(AppDbContext db, int roundNumber)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t is null || !GatePdf()) return;
        var records = db.TeamMatchRecords.Where(r => r.TournamentId == t.Id && r.RoundNumber == roundNumber).OrderBy(r => r.MatchNumber).ToList();
        if (records.Count == 0) return;
        var teamNames = db.Teams.Where(team => team.TournamentId == t.Id).ToDictionary(team => team.Id, team => team.Name);
        var tpMap = db.TournamentPlayers.Include(tp => tp.Player).Where(tp => tp.TournamentId == t.Id).ToDictionary(tp => tp.Id, tp => tp);
        var roundDate = db.Rounds.Where(r => r.TournamentId == t.Id && r.RoundNumber == roundNumber).Select(r => r.Date).FirstOrDefault();
        Save(t, string.Format(LocalizationManager.T("Exp_File_TeamPairingsFmt"), roundNumber), path => PdfExportService.ExportTeamPairingsPdf(t, roundNumber, records, teamNames, tpMap, path, roundDate));
    }

    public static void ExportTeamStandingsPdf(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t is null || !GatePdf()) return;
        var isBerliner = t.TeamScoringMode == TeamScoringMode.BerlinerWertung;
        var teams = db.Teams.Include(team => team.Members).Where(team => team.TournamentId == t.Id).ToList();
        teams = isBerliner
            ? teams.OrderByDescending(x => x.BerlinerPoints).ThenByDescending(x => x.BoardPoints).ThenBy(x => x.StartingRank).ToList()
            : teams.OrderByDescending(x => x.MatchPoints).ThenByDescending(x => x.BoardPoints).ThenBy(x => x.StartingRank).ToList();
        Save(t, LocalizationManager.T("Exp_File_TeamStandings"), path => PdfExportService.ExportTeamStandingsPdf(t, teams, path));
    }

    private static bool GatePdf()
    {
        if (LicenseService.Instance.IsFeatureEnabled(Feature.PdfExport)) return true;
        LicenseUpgradePrompt.Show(LocalizationManager.T("Exp_Gate_PdfName"), LocalizationManager.T("Exp_Gate_PdfMsg"), requiredEdition: LicenseEdition.Verein);
        return false;
    }

    private static void Save(Tournament t, string fileSuffix, Action<string> render)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = LocalizationManager.T("Exp_PdfTitle"), Filter = LocalizationManager.T("Exp_Filter_Pdf"), InitialDirectory = DatabaseFactory.DefaultDirectory, FileName = Sanitize(t.Name) + fileSuffix };
        if (dlg.ShowDialog() != true) return;
        try
        {
            render(dlg.FileName);
            if (AppDialog.Confirm(string.Format(LocalizationManager.T("Exp_OkFmt"), dlg.FileName), LocalizationManager.T("Exp_OkTitle")))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_PdfFmt"), ex.Message)); }
    }

    internal static string Sanitize(string name) => string.Concat(name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Replace(' ', '_');
}
