/*
 * Builds printable WPF FlowDocuments for a tournament (pairings, standings, cross table, team
 * results and player list) and sends them to the printer chosen in the standard print dialog. Most
 * public Print methods follow the same order: read the first tournament, show the dialog and stop
 * on cancel, size the document from the dialog's printable area, add the shared header, add tables
 * from freshly queried data, then pass a paginator to PrintDocument. The building blocks
 * MakeTable, HeaderRow, DataRow and AddTable share the frozen brushes at the top, so every table
 * has the same paper look. Paginator has to be the last step, because it appends the footer for
 * free users to the document.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.Export.Localization;

namespace Pribeno.WPF.Services;

/// <summary>
/// Drucken ohne Bildschirm: das Programm baut ein Druck-Dokument (FlowDocument)
/// und schickt es an den normalen Windows-Druckdialog. Der Drucker entscheidet,
/// wie viele Seiten daraus werden.
///
/// Die Ansicht auf Papier: heller Grund, Tinte #0D1113, Gold #C9A24A/#826C44 nur
/// für Überschriften und Linien, eine seitenbreite Goldleiste unter dem Kopf
/// (wie der Briefkopf), Fuß nur für Kostenlos-Nutzer. Alle Zeilen werden ausgegeben.
/// </summary>
public static class PrintService
{
    // ─── Die Ansicht auf Papier ───
    // Graphit-Tinte#0D1113, Gold-Akzent auf Papier#C9A24A (Dunkelgold für Text-Marken: #826C44), Hairline#555555 für Standard-Linien.
    // Eine seitenbreite Goldleiste unter dem Kopf ist eine feine Zutat davor (wie der Briefkopf).
    static System.Windows.Media.Brush Frozen(System.Windows.Media.Color c)
    { var b = new System.Windows.Media.SolidColorBrush(c); b.Freeze(); return b; }
    /// <summary>
    /// Each brush is created once and frozen, which makes it read-only and lets every document
    /// printed during the process share it.
    /// </summary>
    static readonly System.Windows.Media.Brush InkBrush      = Frozen(System.Windows.Media.Color.FromRgb(0x0D, 0x11, 0x13));
    static readonly System.Windows.Media.Brush GoldBrush     = Frozen(System.Windows.Media.Color.FromRgb(0xC9, 0xA2, 0x4A));
    static readonly System.Windows.Media.Brush GoldDeepBrush = Frozen(System.Windows.Media.Color.FromRgb(0x82, 0x6C, 0x44));
    static readonly System.Windows.Media.Brush HairlineBrush = Frozen(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55));

    /// <summary>Druckt die Auslosung für eine Runde (lädt die Paarungen frisch aus der Datenbank).</summary>
    public static void PrintPairings(AppDbContext db, int roundNumber)
    {
        // Only the first tournament row is used; with an empty database the method returns before
        // any dialog appears.
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;

        // The dialog comes before the round query, so a cancel costs no database work; null means
        // the user did not confirm.
        var pd = ShowPrintDialog();
        if (pd == null) return;

        // Both colours are loaded together with their Player, so BuildPairingsTable can read names
        // and ratings without more queries; an unknown round number yields null.
        var round = db.Rounds
            .Include(r => r.Pairings)
                .ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings)
                .ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp.Player)
            .FirstOrDefault(r => r.TournamentId == t.Id && r.RoundNumber == roundNumber);

        var doc = MakeDocument(pd);
        // The title gets the round date after an en dash only when the round exists and has a
        // date; otherwise only the round text is used.
        var dateSuffix = WithDate(
            ExportStrings.T("Doc_PairingsRoundFmt", roundNumber, t.TotalRounds), round?.Date);
        AddHeader(doc, t.Name + "  –  " + dateSuffix, t);
        // A missing round still prints a page with the header and a notice instead of failing.
        if (round is null) doc.Blocks.Add(new Paragraph(new Run(ExportStrings.T("NoPairingsForRound"))));
        else doc.Blocks.Add(BuildPairingsTable(round));

        // The second argument is the job name shown in the print queue.
        pd.PrintDocument(Paginator(doc), "Pribeno – " + ExportStrings.T("Doc_PairingsRoundFmt", roundNumber, t.TotalRounds));
    }

    /// <summary>Druckt alle Runden nacheinander.</summary>
    public static void PrintAllPairings(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        // Nothing is printed while CurrentRound is 0.
        if (t == null || t.CurrentRound == 0) return;

        var pd = ShowPrintDialog();
        if (pd == null) return;

        var doc = MakeDocument(pd);
        AddHeader(doc, t.Name + "  –  " + ExportStrings.T("Doc_AllPairings"), t);

        // Rounds are sorted by number so the printout follows play order; a round without pairings
        // still gets its title and a table with only the header row.
        var rounds = db.Rounds
            .Include(r => r.Pairings)
                .ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings)
                .ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp.Player)
            .Where(r => r.TournamentId == t.Id)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        foreach (var round in rounds)
        {
            // Each round gets a gold subheading; the top margin of 12 separates it from the
            // previous round's table.
            doc.Blocks.Add(new Paragraph(new Run(RoundTitle(round)))
            {
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = GoldDeepBrush,
                Margin = new Thickness(0, 12, 0, 4)
            });
            doc.Blocks.Add(BuildPairingsTable(round));
        }

        pd.PrintDocument(Paginator(doc), "Pribeno – " + ExportStrings.T("Doc_AllPairings"));
    }

    /// <summary>Druckt die Rangliste (ohne PDF-Zwischenschritt).</summary>
    public static void PrintStandings(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;

        var pd = ShowPrintDialog();
        if (pd == null) return;

        var doc = MakeDocument(pd);
        // The heading names the round the standings reflect, taken from CurrentRound.
        AddHeader(doc, t.Name + "  –  " + ExportStrings.T("Doc_StandingsAfterFmt", t.CurrentRound), t);
        AddTable(doc, BuildStandingsTable(db, t));
        pd.PrintDocument(Paginator(doc), "Pribeno – " + ExportStrings.T("Sheet_Standings"));
    }

    // ── Druckbericht (Einzelturnier) ──
    //    Ein Dokument: Kopf + Rangliste + alle Paarungen je Runde.

    public static void PrintTournamentReport(AppDbContext db)
    {
        // Unlike PrintAllPairings, this report also prints when no round exists yet; the round
        // loop then adds nothing after the standings.
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;

        var pd = ShowPrintDialog();
        if (pd == null) return;

        var doc = MakeDocument(pd);
        AddHeader(doc, t.Name + "  –  " + ExportStrings.T("Doc_Report"), t);

        // Rangliste nach dem aktuellen Stand
        doc.Blocks.Add(new Paragraph(new Run(ExportStrings.T("Doc_StandingsAfterFmt", t.CurrentRound)))
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = GoldDeepBrush,
            Margin = new Thickness(0, 0, 0, 4)
        });
        // Standings come first and use the same ranking and table as PrintStandings.
        AddTable(doc, BuildStandingsTable(db, t));

        // … und danach ALLE Paarungen, Runde für Runde
        var rounds = db.Rounds
            .Include(r => r.Pairings)
                .ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp.Player)
            .Include(r => r.Pairings)
                .ThenInclude(p => p.BlackPlayer).ThenInclude(tp => tp.Player)
            .Where(r => r.TournamentId == t.Id)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        // Same round loop as PrintAllPairings, appended in the same flow so pages break wherever
        // the printer's page size demands.
        foreach (var round in rounds)
        {
            doc.Blocks.Add(new Paragraph(new Run(RoundTitle(round)))
            {
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = GoldDeepBrush,
                Margin = new Thickness(0, 12, 0, 4)
            });
            doc.Blocks.Add(BuildPairingsTable(round));
        }

        pd.PrintDocument(Paginator(doc), "Pribeno – " + ExportStrings.T("Doc_Report"));
    }

    /// <summary>The standings order, also used by the table exports.</summary>
    internal static List<TournamentPlayer> RankedPlayers(AppDbContext db, Tournament t) =>
        db.TournamentPlayers.Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
            .OrderByDescending(tp => tp.Points)
            .ThenByDescending(tp => tp.BuchholzCut1)
            .ThenByDescending(tp => tp.BuchholzFull)
            .ThenByDescending(tp => tp.SonnebornBerger)
            .ToList();

    /// <summary>The cross table's players, also used by the table exports.</summary>
    internal static List<TournamentPlayer> CrossTablePlayers(AppDbContext db, Tournament t) =>
        db.TournamentPlayers.Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id && !tp.IsWithdrawn)
            .OrderByDescending(tp => tp.Points).ThenByDescending(tp => tp.BuchholzCut1).ThenBy(tp => tp.StartingRank)
            .ToList();

    /// <summary>The cross table's games, also used by the table exports.</summary>
    internal static List<Pairing> CrossTableGames(AppDbContext db, Tournament t) =>
        db.Rounds.Include(r => r.Pairings).Where(r => r.TournamentId == t.Id)
            .SelectMany(r => r.Pairings)
            .Where(p => p.Result != GameResult.Ongoing && p.Result != GameResult.Bye && p.Result != GameResult.HalfPointBye)
            .ToList();

    /// <summary>The team standings order, also used by the table exports.</summary>
    internal static List<Team> RankedTeams(AppDbContext db, Tournament t)
    {
        // Teams are loaded into memory and sorted there; Members are included because
        // PrintTeamStandings prints their count.
        var teams = db.Teams.Include(team => team.Members).Where(team => team.TournamentId == t.Id).ToList();
        // Berliner scoring ranks by Berliner points, any other mode by match points; ties then go
        // by board points and finally by the lower starting rank, so two teams equal on both
        // points keep their starting order.
        return (t.TeamScoringMode == TeamScoringMode.BerlinerWertung
            ? teams.OrderByDescending(x => x.BerlinerPoints).ThenByDescending(x => x.BoardPoints).ThenBy(x => x.StartingRank)
            : teams.OrderByDescending(x => x.MatchPoints).ThenByDescending(x => x.BoardPoints).ThenBy(x => x.StartingRank)).ToList();
    }

    /// <summary>
    /// Builds a nine-column standings table in the order from RankedPlayers, which leaves withdrawn
    /// players out, so they get no rank.
    /// </summary>
    static Table BuildStandingsTable(AppDbContext db, Tournament t)
    {
        var players = RankedPlayers(db, t);

        // Title, DWZ and the score columns have fixed widths; the two zeros make Name and Club
        // star columns that split the remaining width equally.
        var table = MakeTable(32, 42, 0, 0, 52, 52, 58, 58, 58);
        var g = new TableRowGroup();
        table.RowGroups.Add(g);
        g.Rows.Add(HeaderRow(ExportStrings.T("Col_Rank"), ExportStrings.T("Col_Title"), ExportStrings.T("Col_Name"), ExportStrings.T("Col_Club"),
                             "DWZ", ExportStrings.T("Col_Points"), ExportStrings.T("Col_BhCut1"), ExportStrings.T("Col_BhFull"), ExportStrings.T("Col_SoBe")));
        // The rank is the row position starting at 1, so players tied on every criterion still get
        // consecutive numbers.
        int i = 1;
        foreach (var p in players)
        {
            // A missing start rating prints as a dash; scores always show one decimal, e.g. 4.5 or
            // 3.0.
            g.Rows.Add(DataRow(i % 2 == 0,
                i.ToString(), p.Player.Title ?? "", p.Player.FullName, p.Player.Club ?? "",
                p.RatingAtStart?.ToString() ?? "–",
                p.Points.ToString("0.0"), p.BuchholzCut1.ToString("0.0"), p.BuchholzFull.ToString("0.0"), p.SonnebornBerger.ToString("0.0")));
            i++;
        }
        return table;
    }

    /// <summary>Druckt die Kreuztabelle.</summary>
    public static void PrintCrossTable(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;

        // Rows and columns share this order (points, Buchholz Cut1, then starting rank), which can
        // differ from the standings order once points and Cut1 are tied.
        var players = CrossTablePlayers(db, t);
        // Only decided games are loaded, so open games and byes never appear in the grid.
        var pairings = CrossTableGames(db, t);

        // Ergebnis aus Sicht „spaltenspieler gegen zeilenspieler" rekonstruieren
        var cell = new Dictionary<(int w, int b), GameResult>();
        // Each game is stored once under (white id, black id); a later game between the same
        // players with the same colours replaces the earlier entry.
        foreach (var p in pairings)
            if (p.WhitePlayerId.HasValue && p.BlackPlayerId.HasValue)
                cell[(p.WhitePlayerId.Value, p.BlackPlayerId.Value)] = p.Result;

        // Here the data is read before the dialog opens, so a cancel still leaves the queries
        // done.
        var pd = ShowPrintDialog();
        if (pd == null) return;

        var doc = MakeDocument(pd);
        AddHeader(doc, t.Name + "  –  " + ExportStrings.T("Doc_CrossTableFmt", t.CurrentRound), t);

        // Each player adds one 32-unit column; e.g. 10 players give 28 + 180 + 10 × 32 + 48 = 576
        // units of fixed width.
        int n = players.Count;
        var widths = new List<double> { 28, 180 };
        for (int i = 0; i < n; i++) widths.Add(32);
        widths.Add(48);

        var table = MakeTable(widths.ToArray());
        var g = new TableRowGroup();
        table.RowGroups.Add(g);

        var header = new List<string> { ExportStrings.T("Col_Rank"), ExportStrings.T("Col_Name") };
        // Column headings are the row numbers 1 to n, so column j refers to the player in row j.
        for (int i = 0; i < n; i++) header.Add((i + 1).ToString());
        header.Add(ExportStrings.T("Col_Points"));
        g.Rows.Add(HeaderRow(header.ToArray()));

        for (int i = 0; i < n; i++)
        {
            var row = players[i];
            var cells = new List<string> { (i + 1).ToString(), row.Player.FullName };
            for (int j = 0; j < n; j++)
            {
                // The diagonal is a player against themselves and is marked with a cross.
                if (i == j) { cells.Add("×"); continue; }
                var other = players[j];
                // The dash stays when the two players have no decided game on record.
                string text = "–";
                // The row player is looked up first as White, then as Black, and the score is
                // taken from the row player's side, so the mirrored cell shows the opponent's
                // share; the 0.# format prints 1 as 1 and 0.5 as 0.5.
                if (cell.TryGetValue((row.Id, other.Id), out var res))
                    text = res.WhiteScore().ToString("0.#");
                else if (cell.TryGetValue((other.Id, row.Id), out var res2))
                    text = res2.BlackScore().ToString("0.#");
                cells.Add(text);
            }
            // The last column is the stored total points, not a sum of the cells shown.
            cells.Add(row.Points.ToString("0.0"));
            g.Rows.Add(DataRow(i % 2 == 0, cells.ToArray()));
        }

        AddTable(doc, table);
        pd.PrintDocument(Paginator(doc), "Pribeno – " + ExportStrings.T("Doc_CrossTableFmt", t.CurrentRound));
    }

    /// <summary>Druckt die Mannschaftspaarungen einer Runde — Mannschaft A gegen Mannschaft B,
    /// mit Brettergebnis und je Brett das Ergebnis.</summary>
    public static void PrintTeamPairings(AppDbContext db, int roundNumber)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;

        var pd = ShowPrintDialog();
        if (pd == null) return;

        // Only the round's date is read; without such a round the result is null and the title
        // carries no date.
        var date = db.Rounds.Where(r => r.TournamentId == t.Id && r.RoundNumber == roundNumber)
                             .Select(r => r.Date).FirstOrDefault();

        var doc = MakeDocument(pd);
        AddHeader(doc, t.Name + "  –  " + WithDate(
            ExportStrings.T("Doc_TeamPairingsFmt", roundNumber, t.TotalRounds), date), t);

        // Matches print in MatchNumber order.
        var records = db.TeamMatchRecords
            .Where(r => r.TournamentId == t.Id && r.RoundNumber == roundNumber)
            .OrderBy(r => r.MatchNumber)
            .ToList();

        // Without records the document still prints with the header and a notice, and the method
        // returns early.
        if (records.Count == 0)
        {
            doc.Blocks.Add(new Paragraph(new Run(ExportStrings.T("NoMatchesForRound"))));
            pd.PrintDocument(Paginator(doc), "Pribeno – " + ExportStrings.T("Doc_TeamPairingsFmt", roundNumber, t.TotalRounds));
            return;
        }

        // Team names and players are loaded once into dictionaries keyed by id, so each board
        // lookup happens in memory; the player dictionary has no withdrawal filter, so withdrawn
        // players still appear by name.
        var teamNames = db.Teams.Where(team => team.TournamentId == t.Id).ToDictionary(team => team.Id, team => team.Name);
        var players = db.TournamentPlayers.Include(tp => tp.Player).Where(tp => tp.TournamentId == t.Id)
                        .ToDictionary(tp => tp.Id, tp => tp);

        foreach (var rec in records)
        {
            // TryGetValue leaves null for an unknown id; a missing home team prints as "?", a
            // missing away team as the bye label.
            teamNames.TryGetValue(rec.HomeTeamId, out var home);
            teamNames.TryGetValue(rec.AwayTeamId, out var away);
            // Freilos — eine Mannschaft spielt nicht (gegen den eigenen Datensatz)
            if (home == null) home = "?";
            if (away == null) away = ExportStrings.T("Bye");
            // Board points show only once the match is complete, e.g. 2.5 : 1.5 or 3 : 1; an open
            // match shows dashes.
            string score = rec.IsComplete
                ? $"{rec.HomeBoardPoints:0.#} : {rec.AwayBoardPoints:0.#}"
                : "– : –";

            doc.Blocks.Add(new Paragraph(new Run($"{ExportStrings.T("MatchFmt", rec.MatchNumber)}:  {home}  {score}  {away}"))
            {
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = GoldDeepBrush,
                Margin = new Thickness(0, 12, 0, 4)
            });

            // Board results are stored as JSON on the record; a JSON null gives an empty list and
            // so a table with only its header row.
            var boards = JsonSerializer.Deserialize<List<BoardResultEntry>>(rec.BoardResultsJson) ?? new List<BoardResultEntry>();
            var table = MakeTable(45, 0, 70, 80, 70, 0);
            var g = new TableRowGroup();
            table.RowGroups.Add(g);
            g.Rows.Add(HeaderRow(ExportStrings.T("Col_Board"), ExportStrings.T("Col_White"), "DWZ", ExportStrings.T("Col_Result"), "DWZ", ExportStrings.T("Col_Black")));

            foreach (var e in boards.OrderBy(x => x.Board))
            {
                // A null player id is mapped to -1, which is never a key here, so that side prints
                // the bye label and no rating.
                players.TryGetValue(e.WhiteTpId ?? -1, out var wp);
                players.TryGetValue(e.BlackTpId ?? -1, out var bp);
                // The stored integer result is cast back to GameResult to reuse the shared result
                // labels.
                g.Rows.Add(DataRow(e.Board % 2 == 0,
                    e.Board.ToString(),
                    wp?.Player.FullName ?? ExportStrings.T("Bye"), wp?.RatingAtStart?.ToString() ?? "",
                    ResultLabel((GameResult)e.Result),
                    bp?.RatingAtStart?.ToString() ?? "", bp?.Player.FullName ?? ExportStrings.T("Bye")));
            }
            AddTable(doc, table);
        }

        pd.PrintDocument(Paginator(doc), "Pribeno – " + ExportStrings.T("Doc_TeamPairingsFmt", roundNumber, t.TotalRounds));
    }

    /// <summary>Druckt die Mannschaftsrangliste.</summary>
    public static void PrintTeamStandings(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;

        var pd = ShowPrintDialog();
        if (pd == null) return;

        var doc = MakeDocument(pd);
        AddHeader(doc, t.Name + "  –  " + ExportStrings.T("Doc_TeamStandingsFmt", t.CurrentRound), t);

        // The scoring mode sets both the ranking in RankedTeams and whether the BW column appears,
        // so header and data rows must stay in step: six columns with Berliner scoring, five
        // otherwise.
        bool berlin = t.TeamScoringMode == TeamScoringMode.BerlinerWertung;
        var teams = RankedTeams(db, t);

        Table table;
        TableRowGroup g;
        if (berlin)
        {
            table = MakeTable(38, 0, 60, 60, 60, 60);
            g = new TableRowGroup();
            table.RowGroups.Add(g);
            g.Rows.Add(HeaderRow(ExportStrings.T("Col_Rank"), ExportStrings.T("Col_Team"), "MP", "BP", "BW", ExportStrings.T("Col_Boards")));
        }
        else
        {
            table = MakeTable(38, 0, 60, 60, 60);
            g = new TableRowGroup();
            table.RowGroups.Add(g);
            g.Rows.Add(HeaderRow(ExportStrings.T("Col_Rank"), ExportStrings.T("Col_Team"), "MP", "BP", ExportStrings.T("Col_Boards")));
        }
        int i = 1;
        foreach (var team in teams)
        {
            // MP prints as a whole number, BP and BW with one decimal; the last column is the
            // team's member count.
            if (berlin)
                g.Rows.Add(DataRow(i % 2 == 0, i.ToString(), team.Name,
                    team.MatchPoints.ToString("0"), team.BoardPoints.ToString("0.0"),
                    team.BerlinerPoints.ToString("0.0"), team.Members.Count.ToString()));
            else
                g.Rows.Add(DataRow(i % 2 == 0, i.ToString(), team.Name,
                    team.MatchPoints.ToString("0"), team.BoardPoints.ToString("0.0"),
                    team.Members.Count.ToString()));
            i++;
        }

        AddTable(doc, table);
        pd.PrintDocument(Paginator(doc), "Pribeno – " + ExportStrings.T("Doc_TeamStandingsFmt", t.CurrentRound));
    }

    /// <summary>Druckt die Spielerliste (alle Meldungen).</summary>
    public static void PrintPlayerList(AppDbContext db)
    {
        var t = db.Tournaments.FirstOrDefault();
        if (t == null) return;

        var pd = ShowPrintDialog();
        if (pd == null) return;

        var doc = MakeDocument(pd);
        AddHeader(doc, t.Name + "  –  " + ExportStrings.T("Doc_PlayerList"), t);

        // Unlike the standings, all registrations are listed in starting-rank order, withdrawn
        // ones included.
        var players = db.TournamentPlayers.Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id)
            .OrderBy(tp => tp.StartingRank)
            .ToList();

        var table = MakeTable(34, 42, 0, 0, 58, 58, 76);
        var g = new TableRowGroup();
        table.RowGroups.Add(g);
        g.Rows.Add(HeaderRow(ExportStrings.T("Col_No"), ExportStrings.T("Col_Title"), ExportStrings.T("Col_Name"), ExportStrings.T("Col_Club"),
                             "DWZ", "ELO", ExportStrings.T("Col_Status")));

        foreach (var p in players)
        {
            // Withdrawal takes precedence over absence when both flags are set.
            string status = p.IsWithdrawn ? ExportStrings.T("Status_Withdrawn") : p.IsAbsent ? ExportStrings.T("Status_Absent") : ExportStrings.T("Status_Active");
            // DWZ and ELO come from the player record, not from RatingAtStart; missing ratings
            // print as a dash.
            g.Rows.Add(DataRow(p.StartingRank % 2 == 0,
                p.StartingRank.ToString(), p.Player.Title ?? "", p.Player.FullName, p.Player.Club ?? "",
                p.Player.DwzRating?.ToString() ?? "–", p.Player.FideRating?.ToString() ?? "–", status));
        }

        AddTable(doc, table);
        pd.PrintDocument(Paginator(doc), "Pribeno – " + ExportStrings.T("Doc_PlayerList"));
    }

    // ─── Bausteine ───

    static Table BuildPairingsTable(Round round)
    {
        // Same six-column layout as the team board tables: the two name columns share the free
        // width.
        var table = MakeTable(45, 0, 70, 80, 70, 0);
        var g = new TableRowGroup();
        table.RowGroups.Add(g);
        g.Rows.Add(HeaderRow("Brett", "Weiß", "DWZ", "Ergebnis", "DWZ", "Schwarz"));

        // Boards print in board-number order; a missing colour is shown as a bye with an empty
        // rating.
        foreach (var pair in round.Pairings.OrderBy(x => x.BoardNumber))
        {
            g.Rows.Add(DataRow(pair.BoardNumber % 2 == 0,
                pair.BoardNumber.ToString(),
                pair.WhitePlayer?.Player.FullName ?? ExportStrings.T("Bye"),
                pair.WhitePlayer?.RatingAtStart?.ToString() ?? "",
                ResultLabel(pair.Result),
                pair.BlackPlayer?.RatingAtStart?.ToString() ?? "",
                pair.BlackPlayer?.Player.FullName ?? ExportStrings.T("Bye")));
        }
        return table;
    }

    /// <summary>
    /// ShowDialog returns a nullable bool, and both false and null count as cancel here.
    /// </summary>
    static System.Windows.Controls.PrintDialog? ShowPrintDialog()
    {
        var pd = new System.Windows.Controls.PrintDialog();
        if (pd.ShowDialog() != true) return null;
        return pd;
    }

    static FlowDocument MakeDocument(PrintDialog pd)
    {
        // The printable area of the chosen printer is in device-independent units of 1/96 inch;
        // NaN or a value under 200 falls back to the A4 values below.
        double w = pd.PrintableAreaWidth;
        double h = pd.PrintableAreaHeight;
        if (double.IsNaN(w) || w < 200) w = 793.7;     // A4 hoch, Rand 50
        if (double.IsNaN(h) || h < 200) h = 1122.5;

        // A padding of 50 on every side leaves w - 100 for text; a fixed single column of exactly
        // that width keeps the FlowDocument from splitting the page into several columns.
        return new FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily(
                new Uri("pack://application:,,,/"), "./Fonts/#IBM Plex Sans"),
            Foreground = InkBrush,
            FontSize = 11,
            PageWidth = w,
            PageHeight = h,
            PagePadding = new Thickness(50),
            ColumnGap = 0,
            ColumnWidth = w - 100,
            IsColumnWidthFlexible = false
        };
    }

    /// <summary>Der Fuß für Kostenlos-Nutzer wird als normaler Flow-Block angehängt,
    /// BEVOR der Paginator entsteht — er fließt dadurch bei Überlauf auf eine
    /// eigene Seite.</summary>
    static DocumentPaginator Paginator(FlowDocument doc)
    {
        // Each call appends another footer, so call it once per document and only after all
        // content has been added.
        AddFreeFooter(doc);
        return ((IDocumentPaginatorSource)doc).DocumentPaginator;
    }

    /// <summary>Der Fuß: nur für Kostenlos-Nutzer, nur grau (bleibt auch beim Graustufen-Druck lesbar).</summary>
    static void AddFreeFooter(FlowDocument doc)
    {
        // A null text means no footer; otherwise the footer lands after the last content block.
        var text = BrandingService.PlainFooter;
        if (text == null) return;
        doc.Blocks.Add(new Paragraph(new Run(text))
        {
            FontSize = 8,
            Foreground = System.Windows.Media.Brushes.Gray,
            Margin = new Thickness(0, 14, 0, 0)
        });
    }

    static void AddHeader(FlowDocument doc, string title, Tournament t)
    {
        // Kopf mit Diplomcharakter auf Papier: links Vereinslogo + Titel + Infozeile, rechts der Fuchs.
        // Abschließend eine seitenbreite Goldleiste (hier als Doc-Blockrahmen, weil sie in der Spaltentabelle nicht durchläuft) — kleine zusätzliche Zutat.
        var head = MakeTable(0, 56);
        var hg = new TableRowGroup();
        head.RowGroups.Add(hg);
        var hr = new TableRow();
        hg.Rows.Add(hr);

        var left = new TableCell();
        hr.Cells.Add(left);

        var titlePara = new Paragraph { Margin = new Thickness(0, 0, 0, 4) };
        string logoPath = AppSettings.LogoAppDataPath;
        // The logo is optional; without the file the code goes straight to the title.
        bool hasLogo = File.Exists(logoPath);
        if (hasLogo)
        {
            try
            {
                BitmapImage bmp;
                using (var s = File.OpenRead(logoPath))
                {
                    bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = s;
                    // OnLoad decodes the whole image before the using block closes the stream;
                    // DecodePixelWidth 120 keeps the bitmap small for a 48-unit circle.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 120;
                    bmp.EndInit();
                    bmp.Freeze();
                }
                // Den eingestellten Zoom des Vereinslogos auf den Ausdruck übernehmen.
                double z = App.Settings.ClubLogoZoom;
                // The viewbox shows the centre 1/z of the image: with z = 2, off = 0.25 and sz =
                // 0.5, so the middle half fills the circle; z = 1 shows the whole image.
                double off = 0.5 - 0.5 / z, sz = 1.0 / z;
                var brush = new System.Windows.Media.ImageBrush(bmp)
                {
                    Stretch = Stretch.UniformToFill,
                    ViewboxUnits = System.Windows.Media.BrushMappingMode.RelativeToBoundingBox,
                    Viewbox = new Rect(off, off, sz, sz)
                };
                var logoEllipse = new System.Windows.Shapes.Ellipse
                {
                    Width = 48, Height = 48, Fill = brush
                };
                // Kreisförmig zuschneiden (flow doc has no CornerRadius on images)
                logoEllipse.Clip = new System.Windows.Media.EllipseGeometry(new Point(24, 24), 24, 24);
                // Centring on the baseline lines the circle up with the middle of the title text.
                titlePara.Inlines.Add(new InlineUIContainer(logoEllipse) { BaselineAlignment = BaselineAlignment.Center });
            }
            catch { hasLogo = false; }  // logo optional — never crash print
        }

        // The two spaces before the title appear only if the logo really loaded, since any
        // exception above resets hasLogo.
        titlePara.Inlines.Add(new Run(hasLogo ? "  " + title : title) { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = InkBrush });
        left.Blocks.Add(titlePara);

        // Location and arbiter are left out when empty; start date and print time always appear,
        // joined by middle dots.
        var meta = new List<string>();
        if (!string.IsNullOrEmpty(t.Location)) meta.Add(t.Location);
        meta.Add(t.StartDate.ToString("dd.MM.yyyy"));
        if (!string.IsNullOrEmpty(t.Arbiter)) meta.Add(ExportStrings.T("Lbl_ArbiterShort") + " " + t.Arbiter);
        meta.Add(ExportStrings.T("PrintedFmt", $"{DateTime.Now:dd.MM.yyyy HH:mm}"));

        left.Blocks.Add(new Paragraph(new Run(string.Join("   ·   ", meta)))
        {
            FontSize = 9,
            Foreground = System.Windows.Media.Brushes.Gray,
            Margin = new Thickness(0)
        });

        var right = new TableCell();
        // Without the icon the right cell stays empty but is still added, so the row keeps both
        // cells.
        var foxImg = FoxIcon;
        if (foxImg != null)
        {
            right.Blocks.Add(new BlockUIContainer(new System.Windows.Controls.Image
            {
                Source = foxImg,
                Height = 46,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            }));
        }
        hr.Cells.Add(right);

        // After the header table, an empty paragraph with only a bottom border draws the gold bar
        // across the full column width.
        doc.Blocks.Add(head);

        // Seitenbreite Goldleiste unter dem Kopf (wie der Briefkopf)
        doc.Blocks.Add(new Paragraph
        {
            FontSize = 1,
            Margin = new Thickness(0, 2, 0, 12),
            BorderBrush = GoldBrush,
            BorderThickness = new Thickness(0, 0, 0, 1.5)
        });
    }

    /// <summary>Der Fuchs im Kopf des Druckausdrucks.
    /// Einmal aus den Anwendungsressourcen geladen und zwischengespeichert.</summary>
    private static System.Windows.Media.ImageSource? _foxIcon;
    /// <summary>
    /// Loaded lazily from the application package; if loading throws, the field stays null and the
    /// next access tries again.
    /// </summary>
    private static System.Windows.Media.ImageSource? FoxIcon {
        get {
            if (_foxIcon == null) {
                try {
                    var bmp = new BitmapImage(new Uri("pack://application:,,,/Pribeno.WPF;component/Assets/pribeno-icon-gold.png"));
                    // Freezing lets every header share the one cached bitmap.
                    if (bmp.CanFreeze) bmp.Freeze();
                    _foxIcon = bmp;
                } catch { }
            }
            return _foxIcon;
        }
    }

    /// <summary>
    /// Each table is wrapped in its own Section before it joins the document.
    /// </summary>
    static void AddTable(FlowDocument doc, Table table)
    {
        var section = new Section();
        section.Blocks.Add(table);
        doc.Blocks.Add(section);
    }

    /// <summary>Eine Tabelle mit festen Spaltenbreiten; eine Breite von 0 ergibt eine Stern-Spalte.</summary>
    static Table MakeTable(params double[] widths)
    {
        // CellSpacing 0 lets the cell border lines meet without gaps; a width of 0 or less becomes
        // a star column.
        var table = new Table { CellSpacing = 0, BorderThickness = new Thickness(0) };
        foreach (double w in widths)
            table.Columns.Add(new TableColumn { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
        return table;
    }

    /// <summary>Die Kopfzeile einer Tabelle — weißer Grund, Goldlinie unten, graphit Fetttext.</summary>
    static TableRow HeaderRow(params string[] cells)
    {
        // Each header cell carries its own gold bottom border, so the line runs as far as the
        // row's cells reach.
        var row = new TableRow { Background = System.Windows.Media.Brushes.White };
        foreach (var c in cells)
        {
            var p = new Paragraph(new Run(c)) { FontWeight = FontWeights.Bold, FontSize = 10, Foreground = InkBrush };
            p.Margin = new Thickness(5, 3, 5, 4);
            row.Cells.Add(new TableCell(p)
            {
                BorderBrush = GoldBrush,
                BorderThickness = new Thickness(0, 0, 0, 1.25)
            });
        }
        return row;
    }

    /// <summary>Eine Datenzeile — Hairline unten, kein Zebra (Papier gleichmäßig hell).</summary>
    static TableRow DataRow(bool _, params string[] cells)
    {
        // Data rows are always white, with a thin grey hairline under each cell.
        var row = new TableRow { Background = System.Windows.Media.Brushes.White };
        foreach (var c in cells)
        {
            var p = new Paragraph(new Run(c)) { Margin = new Thickness(5, 2.5, 5, 2.5), FontSize = 10, Foreground = InkBrush };
            row.Cells.Add(new TableCell(p) { BorderBrush = HairlineBrush, BorderThickness = new Thickness(0, 0, 0, 0.5) });
        }
        return row;
    }

    /// <summary>
    /// A dated round uses the date-format text with dd.MM.yyyy; an undated one gets the plain round
    /// title.
    /// </summary>
    static string RoundTitle(Round round) => round.Date is DateTime d
        ? ExportStrings.T("RoundTitleDateFmt", round.RoundNumber, d.ToString("dd.MM.yyyy"))
        : ExportStrings.T("Sheet_RoundFmt", round.RoundNumber);

    /// <summary>
    /// Appends the date after an en dash; a null date returns the title unchanged.
    /// </summary>
    static string WithDate(string title, DateTime? date) =>
        date is DateTime d ? $"{title}  –  {d:dd.MM.yyyy}" : title;

    /// <summary>
    /// Forfeits put an F beside the winner's 1; byes use translated texts, and any other value,
    /// including Ongoing, prints as three dots.
    /// </summary>
    static string ResultLabel(GameResult result) => result switch
    {
        GameResult.WhiteWins             => "1 – 0",
        GameResult.BlackWins             => "0 – 1",
        GameResult.Draw               => "½ – ½",
        GameResult.WhiteWinsForfeit      => "1F– 0",
        GameResult.BlackWinsForfeit     => "0 –1F",
        GameResult.Bye => ExportStrings.T("Bye"),
        GameResult.HalfPointBye            => ExportStrings.T("Result_HalfBye"),
        _                                 => "· · ·"
    };
}
