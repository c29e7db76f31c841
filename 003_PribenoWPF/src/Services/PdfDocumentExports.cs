using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.Export;
using Pribeno.Export.Localization;
using Pribeno.WPF.Localization;
using Pribeno.WPF.Views;

namespace Pribeno.WPF.Services;

/// <summary>
/// PDF-Export + Direktdruck für die Druckansichten.
///
/// Die Lade-Helfer bauen tracked Graphen (kein AsNoTracking).
/// </summary>
public static class PdfDocumentExports
{
    /// <summary>
    /// Zwei gleichrangige Ausgabewege: drucken ODER als PDF —
    /// gemeinsame Einstiegsfrage vorneweg.
    /// </summary>
    public static void PrintOrPdf(Action print, Action pdf)
    {
        var ans = AppDialog.Choose(
            LocalizationManager.T("PoP_Question"),
            LocalizationManager.T("PoP_Title"),
            LocalizationManager.T("PoP_Print"),
            LocalizationManager.T("PoP_Pdf"),
            AppDialogType.Info);
        if (ans == AppDialogChoice.Primary)
        {
            SafeRun(print);
        }
        else if (ans == AppDialogChoice.Secondary)
        {
            SafeRun(pdf);
        }
    }

    public static void SafeRun(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Print_Err_Fmt"),
                $"{ex.Message}\n({ex.GetType().Name}, HResult 0x{ex.HResult:X8})"), null);
        }
    }

    #region Lade-Helfer

    /// <summary>Paarungen einer Runde mit Spielern.</summary>
    internal static Round? LoadRound(AppDbContext db, Tournament t, int roundNumber) =>
        db.Rounds
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp.Player)
            .FirstOrDefault(r => r.TournamentId == t.Id && r.RoundNumber == roundNumber);

    /// <summary>Alle Runden des Turniers.</summary>
    internal static List<Round> LoadRounds(AppDbContext db, Tournament t) =>
        db.Rounds
            .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp.Player)
            .Where(r => r.TournamentId == t.Id)
            .OrderBy(r => r.RoundNumber)
            .ToList();

    /// <summary>Rangliste (keine Zurückgezogenen).</summary>
    internal static List<TournamentPlayer> LoadStandings(AppDbContext db, Tournament t) =>
        db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
            .OrderByDescending(tp => tp.Points)
            .ThenByDescending(tp => tp.BuchholzCut1)
            .ThenByDescending(tp => tp.BuchholzFull)
            .ThenByDescending(tp => tp.SonnebornBerger)
            .ToList();

    /// <summary>Kreuztabelle: Spieler + alle Ergebnisse (ohne spielfrei/Kampflos).</summary>
    internal static (List<TournamentPlayer> players, List<Pairing> pairings) LoadCrossTable(AppDbContext db, Tournament t)
    {
        var players = db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
            .OrderByDescending(tp => tp.Points)
            .ThenByDescending(tp => tp.BuchholzCut1)
            .ThenBy(tp => tp.StartingRank)
            .ToList();
        var pairings = db.Rounds
            .Include(r => r.Pairings)
            .Where(r => r.TournamentId == t.Id)
            .SelectMany(r => r.Pairings)
            .Where(p => p.Result != GameResult.NotPlayed
                        && p.Result != GameResult.Bye
                        && p.Result != GameResult.Forfeit)
            .ToList();
        return (players, pairings);
    }

    /// <summary>Alle Spieler in der Nummerierung der Paarungen (StartingRank asc).</summary>
    internal static List<TournamentPlayer> LoadPlayers(AppDbContext db, Tournament t) =>
        db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id)
            .OrderBy(tp => tp.StartingRank)
            .ToList();

    /// <summary>
    /// Teampaarungsdaten einer Runde — Namen-Dictionaries statt vollständig
    /// geladener Teams.
    /// </summary>
    internal static (List<TeamMatchRecord> records, Dictionary<int, string> teamNames,
                     Dictionary<int, TournamentPlayer> tpMap, DateTime? roundDate)
        LoadTeamRound(AppDbContext db, Tournament t, int roundNumber)
    {
        var records = db.TeamMatchRecords
            .Where(r => r.TournamentId == t.Id && r.RoundNumber == roundNumber)
            .OrderBy(r => r.MatchNumber)
            .ToList();
        var teamNames = db.Teams
            .Where(team => team.TournamentId == t.Id)
            .ToDictionary(team => team.Id, team => team.Name);
        var tpMap = db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id)
            .ToDictionary(tp => tp.Id, tp => tp);
        var roundDate = db.Rounds
            .Where(r => r.TournamentId == t.Id && r.RoundNumber == roundNumber)
            .Select(r => r.Date)
            .FirstOrDefault();
        return (records, teamNames, tpMap, roundDate);
    }

    /// <summary>Mannschaften in der Wertungsreihenfolge des Turniers.</summary>
    internal static List<Team> LoadTeamsSorted(AppDbContext db, Tournament t)
    {
        var mode2 = t.TeamScoringMode == TeamScoringMode.AcceptedVictoriesBerliner;
        var teams = db.Teams
            .Include(team => team.Members)
            .Where(team => team.TournamentId == t.Id)
            .ToList();
        return mode2
            ? teams.OrderByDescending(x => x.BerlinerPoints).ThenByDescending(x => x.BoardPoints).ThenBy(x => x.StartingRank).ToList()
            : teams.OrderByDescending(x => x.MatchPoints).ThenByDescending(x => x.BoardPoints).ThenBy(x => x.StartingRank).ToList();
    }

    #endregion

    #region Direktdruck (PDF in den Windows-Druckdialog)

    public static void PrintPairings(AppDbContext db, int roundNumber)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;
        var round = LoadRound(db, t, roundNumber);
        if (round == null) return;
        PdfPrinter.Print(ls => PdfExportService.RenderPairingsPdf(t, round, ls),
            "Pribeno – " + ExportStrings.T("Doc_PairingsRoundFmt", roundNumber, t.TotalRounds), 300);
    }

    public static void PrintAllPairings(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null || t.CurrentRound == 0) return;
        if (!GateFeature(Feature.PdfReports, LocalizationManager.T("Exp_Gate_PrintAllName"), LocalizationManager.T("Exp_Gate_PrintAllMsg"))) return;
        var rounds = LoadRounds(db, t);
        PdfPrinter.Print(ls => PdfExportService.RenderAllPairingsPdf(t, rounds, ls),
            "Pribeno – " + ExportStrings.T("Doc_AllPairings"), 300);
    }

    public static void PrintStandings(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;
        var standings = LoadStandings(db, t);
        PdfPrinter.Print(ls => PdfExportService.RenderStandingsPdf(t, standings, ls),
            "Pribeno – " + ExportStrings.T("Sheet_Standings"), 300);
    }

    public static void PrintCrossTable(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;
        var (players, pairings) = LoadCrossTable(db, t);
        PdfPrinter.Print(ls => PdfExportService.RenderCrossTablePdf(t, players, pairings, ls),
            "Pribeno – " + ExportStrings.T("Doc_CrossTableFmt", t.CurrentRound), 300);
    }

    public static void PrintPlayerList(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;
        var players = LoadPlayers(db, t);
        PdfPrinter.Print(ls => PdfExportService.RenderPlayerListPdf(t, players, ls),
            "Pribeno – " + ExportStrings.T("Doc_PlayerList"), 300);
    }

    public static void PrintTeamPairings(AppDbContext db, int roundNumber)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;
        var (records, teamNames, tpMap, roundDate) = LoadTeamRound(db, t, roundNumber);
        if (records.Count == 0) return;
        PdfPrinter.Print(ls => PdfExportService.RenderTeamPairingsPdf(t, roundNumber, records, teamNames, tpMap, roundDate, ls),
            "Pribeno – " + ExportStrings.T("Doc_TeamPairingsFmt", roundNumber, t.TotalRounds), 300);
    }

    public static void PrintTeamStandings(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;
        var teams = LoadTeamsSorted(db, t);
        PdfPrinter.Print(ls => PdfExportService.RenderTeamStandingsPdf(t, teams, ls),
            "Pribeno – " + ExportStrings.T("Doc_TeamStandingsFmt", t.CurrentRound), 300);
    }

    public static void PrintTournamentReport(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;
        if (!GateFeature(Feature.PdfReports, LocalizationManager.T("Exp_Gate_PrintAllName"), LocalizationManager.T("Exp_Gate_PrintAllMsg"))) return;
        var standings = LoadStandings(db, t);
        var rounds = LoadRounds(db, t);
        PdfPrinter.Print(ls => PdfExportService.RenderReportPdf(t, standings, rounds, ls),
            "Pribeno – " + ExportStrings.T("Doc_Report"), 300);
    }

    #endregion

    #region Export als PDF in vom Nutzer gewählte Datei

    public static void ExportPairingsPdf(AppDbContext db, int roundNumber)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null || !GatePdf()) return;
        var round = LoadRound(db, t, roundNumber);
        if (round == null) return;
        Save(t, string.Format(LocalizationManager.T("Exp_File_PairingsFmt"), roundNumber),
            path => PdfExportService.ExportPairingsPdf(t, round, path));
    }

    public static void ExportAllPairingsPdf(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null || t.CurrentRound == 0) return;
        if (!GatePdf()) return;
        if (!GateFeature(Feature.PdfReports, LocalizationManager.T("Exp_Gate_PrintAllName"), LocalizationManager.T("Exp_Gate_PrintAllMsg"))) return;
        Save(t, LocalizationManager.T("Exp_File_AllPairings"),
            path => PdfExportService.ExportAllPairingsPdf(t, LoadRounds(db, t), path));
    }

    public static void ExportStandingsPdf(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null || !GatePdf()) return;
        Save(t, LocalizationManager.T("Exp_File_Standings"),
            path => PdfExportService.ExportStandingsPdf(t, LoadStandings(db, t), path));
    }

    public static void ExportCrossTablePdf(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null || !GatePdf()) return;
        var (players, pairings) = LoadCrossTable(db, t);
        Save(t, LocalizationManager.T("Exp_File_CrossTable"),
            path => PdfExportService.ExportCrossTablePdf(t, players, pairings, path));
    }

    public static void ExportPlayerListPdf(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null || !GatePdf()) return;
        Save(t, LocalizationManager.T("Exp_File_Players"),
            path => PdfExportService.ExportPlayerListPdf(t, LoadPlayers(db, t), path));
    }

    public static void ExportTeamPairingsPdf(AppDbContext db, int roundNumber)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null || !GatePdf()) return;
        var (records, teamNames, tpMap, roundDate) = LoadTeamRound(db, t, roundNumber);
        if (records.Count == 0) return;
        Save(t, string.Format(LocalizationManager.T("Exp_File_TeamPairingsFmt"), roundNumber),
            path => PdfExportService.ExportTeamPairingsPdf(t, roundNumber, records, teamNames, tpMap, path, roundDate));
    }

    public static void ExportTeamStandingsPdf(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null || !GatePdf()) return;
        Save(t, LocalizationManager.T("Exp_File_TeamStandings"),
            path => PdfExportService.ExportTeamStandingsPdf(t, LoadTeamsSorted(db, t), path));
    }

    #endregion

    #region Gating / Speichern

    private static bool GatePdf()
    {
        if (LicenseService.Instance.IsFeatureEnabled(Feature.PdfExport)) return true;
        LicenseUpgradePrompt.Show(LocalizationManager.T("Exp_Gate_PdfName"), LocalizationManager.T("Exp_Gate_PdfMsg"), LicenseEdition.Pro);
        return false;
    }

    /// <summary>Feature-Gate für einzelne Funktionen.</summary>
    private static bool GateFeature(Feature feature, string name, string message)
    {
        if (LicenseService.Instance.IsFeatureEnabled(feature)) return true;
        LicenseUpgradePrompt.Show(name, message, LicenseEdition.Pro);
        return false;
    }

    private static void Save(Tournament t, string fileSuffix, Action<string> render)
    {
        var dlg = new SaveFileDialog
        {
            Title = LocalizationManager.T("Exp_PdfTitle"),
            Filter = LocalizationManager.T("Exp_Filter_Pdf"),
            InitialDirectory = DatabaseFactory.DefaultDirectory,
            FileName = Sanitize(t.Name) + fileSuffix
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            render(dlg.FileName);

            if (AppDialog.Confirm(string.Format(LocalizationManager.T("Exp_OkFmt"), dlg.FileName), LocalizationManager.T("Exp_OkTitle")))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName)
                {
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_PdfFmt"), ex.Message), null);
        }
    }

    internal static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = string.Concat(name.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
        return clean.Replace(' ', '_');
    }

    #endregion
}
