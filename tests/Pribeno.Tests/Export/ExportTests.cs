/*
 * Tests the export layer. A fixture builds a small finished tournament that the first two tests
 * share. The round-trip test writes TRF text from the export model and reads it back through the
 * TRF import, then compares names, results, points and declared ranks. The other tests check three
 * things: the file exports throw a licence exception and create no file under the licence state
 * the tests run with, the export strings switch with the UI culture, and text tables escape their
 * cells for CSV and HTML.
 */
using Pribeno.Core.Fide;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Export;

namespace Pribeno.Tests.Export;

public class ExportTests
{
    /// <summary>Three players, two rounds, all results in.</summary>
    internal static (Tournament, List<TournamentPlayer>, List<Round>) FinishedTournament()
    {
        var t = new Tournament { Name = "Herbstopen", Location = "Jena", TotalRounds = 2, CurrentRound = 2, IsFinished = true };
        TournamentPlayer P(int no, string first, string last, double pts) =>
            new() { Id = no, StartingRank = no, Points = pts, Tournament = t, Player = new Player { Id = no, FirstName = first, LastName = last } };
        // Points are set by hand to match the games. Anna has 1 + 0.5 = 1.5, Carl has 0 + 0.5 =
        // 0.5, and Dora's 1 goes with her round-1 bye.
        var a = P(1, "Anna", "Berg", 1.5); var b = P(2, "Carl", "Dorn", 0.5); var c = P(3, "Dora", "Eck", 1);
        var rounds = new List<Round>
        {
            new() { RoundNumber = 1, Pairings = [
                new Pairing { BoardNumber = 1, WhitePlayerId = 1, WhitePlayer = a, BlackPlayerId = 2, BlackPlayer = b, Result = GameResult.WhiteWins },
                new Pairing { BoardNumber = 2, WhitePlayerId = 3, WhitePlayer = c, Result = GameResult.Bye }] },
            new() { RoundNumber = 2, Pairings = [
                new Pairing { BoardNumber = 1, WhitePlayerId = 2, WhitePlayer = b, BlackPlayerId = 1, BlackPlayer = a, Result = GameResult.Draw }] },
        };
        var players = new List<TournamentPlayer> { a, b, c };
        // The tournament's navigation lists hold the same objects that are returned, so a service
        // that reads either one sees identical data.
        t.TournamentPlayers = players; t.Rounds = rounds;
        return (t, players, rounds);
    }

    [Fact]
    public void Trf_export_model_round_trips_through_the_trf_import()
    {
        var (t, players, rounds) = FinishedTournament();
        // Changing the full bye to a half-point bye makes the round trip prove that the import can
        // tell the two kinds of bye apart.
        rounds[0].Pairings[1].Result = GameResult.HalfPointBye;
        var model = TrfExportService.BuildModel(t, players, rounds);
        model.Players[2].Points = 10.5; // a points field of four characters
        var text = TrfWriter.Write(model, TrfWriteMode.Full);

        var back = TrfImportService.ParseForValidation(text);
        Assert.Equal(["Anna Berg", "Carl Dorn", "Dora Eck"], back.Players.Select(p => p.Player!.FullName));
        var r1 = back.Tournament.Rounds.Single(r => r.RoundNumber == 1);
        Assert.Equal(GameResult.WhiteWins, r1.Pairings.Single(p => !p.IsBye).Result);
        Assert.Equal(GameResult.HalfPointBye, r1.Pairings.Single(p => p.IsBye).Result);
        Assert.Equal(GameResult.Draw, back.Tournament.Rounds.Single(r => r.RoundNumber == 2).Pairings.Single(p => !p.IsBye).Result);
        Assert.Equal(1.5, back.Players[0].Points);
        Assert.Equal("Jena", back.Header.City);
        // Declared results are keyed by start number. Dora keeps rank 2 although she now has 10.5
        // points, because the ranks were fixed when the model was built from the original points
        // 1.5, 0.5 and 1, which rank Anna first, Dora second and Carl third.
        Assert.Equal([(1.5, 1), (0.5, 3), (10.5, 2)], back.DeclaredResults.OrderBy(d => d.Key).Select(d => (d.Value.Points!.Value, d.Value.Rank!.Value)));
    }

    [Fact]
    public void File_exports_are_refused_on_the_free_edition_and_write_nothing()
    {
        var (t, players, rounds) = FinishedTournament();
        // A random base name keeps parallel runs apart. Each export is expected to throw before
        // creating its file, so nothing needs deleting.
        var path = Path.Combine(Path.GetTempPath(), $"pribeno-{Guid.NewGuid():N}");
        Assert.Throws<LicenseViolationException>(() => ExcelExportService.Export(t, players, rounds, path + ".xlsx"));
        Assert.Throws<LicenseViolationException>(() => TrfExportService.Export(t, players, rounds, path + ".trf"));
        Assert.Throws<LicenseViolationException>(() => PdfExportService.ExportStandingsPdf(t, players, path + ".pdf"));
        // Checks that a refused export leaves no partial file behind.
        Assert.False(File.Exists(path + ".xlsx") || File.Exists(path + ".trf") || File.Exists(path + ".pdf"));
    }

    [Fact]
    public void Export_texts_follow_the_ui_language()
    {
        // The UI culture is global state for this thread, so the finally block restores it and
        // later tests see the original language.
        var before = System.Globalization.CultureInfo.CurrentUICulture;
        try
        {
            System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo("en");
            Assert.Equal("Pairings round 2 of 5", Pribeno.Export.Localization.ExportStrings.T("Doc_PairingsRoundFmt", 2, 5));
            System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo("de");
            Assert.Equal("Paarungen Runde 2 von 5", Pribeno.Export.Localization.ExportStrings.T("Doc_PairingsRoundFmt", 2, 5));
        }
        finally { System.Globalization.CultureInfo.CurrentUICulture = before; }
    }

    [Fact]
    public void Text_tables_escape_their_cells_for_csv_and_html()
    {
        // The first cell contains the CSV separator and double quotes, and the second row contains
        // HTML tags.
        var table = new TextTable("Tabelle", ["Name", "Punkte"], [["Berg; \"Anna\"", "1,5"], ["<b>Dorn</b>", "0,5"]]);
        var path = Path.Combine(Path.GetTempPath(), $"pribeno-{Guid.NewGuid():N}");
        try
        {
            TextTableExportService.WriteCsv([table], path + ".csv");
            // Empty lines are dropped before comparing. The cell holding ';' and quotes is wrapped
            // in quotes with its inner quotes doubled, while the tag cell has neither and stays
            // verbatim in CSV.
            Assert.Equal(["Tabelle", "Name;Punkte", "\"Berg; \"\"Anna\"\"\";1,5", "<b>Dorn</b>;0,5"],
                File.ReadAllLines(path + ".csv").Where(l => l.Length > 0));
            TextTableExportService.WriteHtml([table], path + ".html");
            var html = File.ReadAllText(path + ".html");
            // In HTML the same cell must appear with its angle brackets entity-encoded.
            Assert.Contains("<td>&lt;b&gt;Dorn&lt;/b&gt;</td>", html);
        }
        finally { File.Delete(path + ".csv"); File.Delete(path + ".html"); }
    }
}
