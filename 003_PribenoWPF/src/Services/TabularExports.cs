/*
 * Each public export reads the first tournament of the open file and returns silently when there
 * is none. It then turns the data into string rows of one or more TextTables and passes them to
 * Save. Save asks for a target file and writes CSV, TXT or HTML, with HTML as the default. TXT and
 * HTML get the plain branding footer. Success and failure are both reported in a dialog. A missing
 * rating or score becomes "–", and an empty title or club becomes an empty cell.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.Export;
using Pribeno.Export.Localization;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Services;

/// <summary>
/// Die Tabellen-Ausgaben der Exportseite (HTML, CSV, TXT): baut die Tabellen aus der offenen Datei
/// und schreibt sie nach dem Speichern-Dialog über den TextTableExportService.
/// </summary>
public static class TabularExports
{
    public static void PlayerList(AppDbContext db, ExportFormat format)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;
        // ToList runs the query first, so the localized status texts and string formatting are
        // built in memory, in starting-rank order.
        var rows = db.TournamentPlayers.Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id).OrderBy(tp => tp.StartingRank).ToList()
            .Select(p => new[]
            {
                p.StartingRank.ToString(), p.Player.Title ?? "", p.Player.FullName, p.Player.Club ?? "",
                p.Player.DwzRating?.ToString() ?? "–", p.Player.FideRating?.ToString() ?? "–",
                p.IsWithdrawn ? ExportStrings.T("Status_Withdrawn") : p.IsAbsent ? ExportStrings.T("Status_Absent") : ExportStrings.T("Status_Active")
            }).ToList();
        // The seven header cells line up with the seven row cells built above.
        Save(t, LocalizationManager.T("Exp_File_Players"), format, [new TextTable(ExportStrings.T("Doc_PlayerList"),
            [ExportStrings.T("Col_No"), ExportStrings.T("Col_Title"), ExportStrings.T("Col_Name"), ExportStrings.T("Col_Club"), "DWZ", "ELO", ExportStrings.T("Col_Status")], rows)]);
    }

    public static void Pairings(AppDbContext db, int roundNumber, ExportFormat format)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;
        // Loads only the requested round. An unknown round number gives an empty list and no
        // export.
        var rounds = LoadRounds(db, t, roundNumber);
        if (rounds.Count == 0) return;
        Save(t, string.Format(LocalizationManager.T("Exp_File_PairingsFmt"), roundNumber), format, rounds.Select(r => PairingsTable(r, t)).ToList());
    }

    public static void AllRounds(AppDbContext db, ExportFormat format)
    {
        var t = db.Tournaments.FirstOrDefault();
        // Nothing is exported while CurrentRound is 0. Otherwise every round in the file becomes
        // one table, ordered by round number.
        if (t == null || t.CurrentRound == 0) return;
        Save(t, LocalizationManager.T("Exp_File_AllPairings"), format, LoadRounds(db, t).Select(r => PairingsTable(r, t)).ToList());
    }

    public static void Standings(AppDbContext db, ExportFormat format)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;
        // The rank is the position in PrintService.RankedPlayers plus one. Points and tie-breaks
        // are formatted with one decimal, so 4.5 points reads "4.5".
        var rows = PrintService.RankedPlayers(db, t)
            .Select((p, i) => new[]
            {
                (i + 1).ToString(), p.Player.Title ?? "", p.Player.FullName, p.Player.Club ?? "", p.RatingAtStart?.ToString() ?? "–",
                p.Points.ToString("0.0"), p.BuchholzCut1.ToString("0.0"), p.BuchholzFull.ToString("0.0"), p.SonnebornBerger.ToString("0.0")
            }).ToList();
        Save(t, LocalizationManager.T("Exp_File_Standings"), format, [new TextTable(ExportStrings.T("Doc_StandingsAfterFmt", t.CurrentRound),
            [ExportStrings.T("Col_Rank"), ExportStrings.T("Col_Title"), ExportStrings.T("Col_Name"), ExportStrings.T("Col_Club"), "DWZ",
             ExportStrings.T("Col_Points"), ExportStrings.T("Col_BhCut1"), ExportStrings.T("Col_BhFull"), ExportStrings.T("Col_SoBe")], rows)]);
    }

    /// <summary>Zelle = Punkte des Zeilenspielers gegen den Spaltenspieler; Freilose und offene Partien bleiben „–".</summary>
    public static void CrossTable(AppDbContext db, ExportFormat format)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;
        var players = PrintService.CrossTablePlayers(db, t);
        var games = PrintService.CrossTableGames(db, t);
        var score = new Dictionary<(int, int), string>();
        // Games missing a white or black player are skipped, so their cells stay "–". A later game
        // between the same pair overwrites the earlier scores.
        foreach (var g in games.Where(g => g.WhitePlayerId.HasValue && g.BlackPlayerId.HasValue))
        {
            // Scores are stored in both directions. With "0.#", a score of 1 prints "1" and 0.5
            // prints "0.5", so if white id 4 beats black id 9, (4, 9) holds "1" and (9, 4) holds
            // "0".
            score[(g.WhitePlayerId!.Value, g.BlackPlayerId!.Value)] = g.Result.WhiteScore().ToString("0.#");
            score[(g.BlackPlayerId!.Value, g.WhitePlayerId!.Value)] = g.Result.BlackScore().ToString("0.#");
        }
        var header = new List<string> { ExportStrings.T("Col_Rank"), ExportStrings.T("Col_Name") };
        // The opponent columns are numbered 1 to n in the same order as the rows, so column k
        // refers to the player in row k.
        header.AddRange(players.Select((_, i) => (i + 1).ToString()));
        header.Add(ExportStrings.T("Col_Points"));
        var rows = players.Select((row, i) =>
        {
            var cells = new List<string> { (i + 1).ToString(), row.Player.FullName };
            // The diagonal cell gets "×". Every other cell looks up the (row, column) pair and
            // falls back to "–".
            cells.AddRange(players.Select(other => other.Id == row.Id ? "×" : score.GetValueOrDefault((row.Id, other.Id), "–")));
            cells.Add(row.Points.ToString("0.0"));
            return cells.ToArray();
        }).ToList();
        Save(t, LocalizationManager.T("Exp_File_CrossTable"), format, [new TextTable(ExportStrings.T("Doc_CrossTableFmt", t.CurrentRound), header.ToArray(), rows)]);
    }

    public static void TeamStandings(AppDbContext db, ExportFormat format)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;
        // The Berliner scoring mode adds a BW column. The header and the row arrays switch
        // together, so both have six cells in that mode and five otherwise.
        bool berlin = t.TeamScoringMode == TeamScoringMode.BerlinerWertung;
        var teams = PrintService.RankedTeams(db, t);
        var header = berlin
            ? new[] { ExportStrings.T("Col_Rank"), ExportStrings.T("Col_Team"), "MP", "BP", "BW", ExportStrings.T("Col_Boards") }
            : new[] { ExportStrings.T("Col_Rank"), ExportStrings.T("Col_Team"), "MP", "BP", ExportStrings.T("Col_Boards") };
        var rows = teams.Select((team, i) => (berlin
            ? new[] { (i + 1).ToString(), team.Name, team.MatchPoints.ToString("0"), team.BoardPoints.ToString("0.0"), team.BerlinerPoints.ToString("0.0"), team.Members.Count.ToString() }
            : new[] { (i + 1).ToString(), team.Name, team.MatchPoints.ToString("0"), team.BoardPoints.ToString("0.0"), team.Members.Count.ToString() })).ToList();
        Save(t, LocalizationManager.T("Exp_File_TeamStandings"), format, [new TextTable(ExportStrings.T("Doc_TeamStandingsFmt", t.CurrentRound), header, rows)]);
    }

    /// <summary>The rounds with their pairings and players: all of them, or only <paramref name="roundNumber"/>.</summary>
    private static List<Round> LoadRounds(AppDbContext db, Tournament t, int? roundNumber = null) => db.Rounds
        .Include(r => r.Pairings).ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player)
        .Include(r => r.Pairings).ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp!.Player)
        .Where(r => r.TournamentId == t.Id && (roundNumber == null || r.RoundNumber == roundNumber))
        .OrderBy(r => r.RoundNumber).ToList();

    /// <summary>
    /// Rows follow the board number. A missing side prints the localized bye text with an empty
    /// rating cell, and both rating columns show each player's RatingAtStart.
    /// </summary>
    private static TextTable PairingsTable(Round round, Tournament t) => new(
        ExportStrings.T("Doc_PairingsRoundFmt", round.RoundNumber, t.TotalRounds),
        [ExportStrings.T("Col_Board"), ExportStrings.T("Col_White"), "DWZ", ExportStrings.T("Col_Result"), "DWZ", ExportStrings.T("Col_Black")],
        round.Pairings.OrderBy(p => p.BoardNumber).Select(p => new[]
        {
            p.BoardNumber.ToString(), p.WhitePlayer?.Player.FullName ?? ExportStrings.T("Bye"), p.WhitePlayer?.RatingAtStart?.ToString() ?? "",
            p.Result.ToDisplayString(), p.BlackPlayer?.RatingAtStart?.ToString() ?? "", p.BlackPlayer?.Player.FullName ?? ExportStrings.T("Bye")
        }).ToList());

    private static void Save(Tournament t, string fileSuffix, ExportFormat format, List<TextTable> tables)
    {
        var dlg = new SaveFileDialog
        {
            Title = LocalizationManager.T("Exp_TableTitle"),
            Filter = LocalizationManager.T(format switch { ExportFormat.Csv => "Exp_Filter_Csv", ExportFormat.Txt => "Exp_Filter_Txt", _ => "Exp_Filter_Html" }),
            InitialDirectory = DatabaseFactory.DefaultDirectory,
            FileName = PdfDocumentExports.Sanitize(t.Name) + fileSuffix
        };
        // On cancel, nothing is written and no message is shown.
        if (dlg.ShowDialog() != true) return;
        try
        {
            switch (format)
            {
                // CSV is written without a footer. TXT and HTML get BrandingService.PlainFooter.
                case ExportFormat.Csv: TextTableExportService.WriteCsv(tables, dlg.FileName); break;
                case ExportFormat.Txt: TextTableExportService.WriteTxt(tables, dlg.FileName, BrandingService.PlainFooter); break;
                default: TextTableExportService.WriteHtml(tables, dlg.FileName, BrandingService.PlainFooter); break;
            }
            AppDialog.Info(string.Format(LocalizationManager.T("Export_Msg_SavedFmt"), dlg.FileName), LocalizationManager.T("Exp_OkTitle"));
        }
        catch (Exception ex) { AppDialog.Error(string.Format(LocalizationManager.T("Exp_Err_ExportFmt"), ex.Message)); }
    }
}
