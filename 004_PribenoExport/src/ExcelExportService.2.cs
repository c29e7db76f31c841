/*
 * Builds an Excel workbook for a tournament and saves it to a path: a standings sheet first, then
 * one sheet per round in ascending round number. Export runs the license check, sets workbook
 * properties, and calls the two sheet builders in that order, so the sheet tabs follow the same
 * order. Each builder writes a title, a dark-green header row, data rows and borders, then sizes
 * its columns. Sheet and header labels go through ExportStrings.T.
 */
using ClosedXML.Excel;
using Pribeno.Core.Models;
using Pribeno.Core.Licensing;
using Pribeno.Export.Localization;

namespace Pribeno.Export;

public static class ExcelExportService
{
    public static void Export(Tournament tournament, List<TournamentPlayer> standings,
        List<Round> rounds, string filePath)
    {
        // The license check runs before any workbook is created or any file is written.
        LicenseService.Instance.RequireFeature(Feature.XlsxExport);
        using var workbook = new XLWorkbook();
        workbook.Properties.Author = "Pribeno TM";
        workbook.Properties.Title = tournament.Name;
        workbook.Properties.Subject = ExportStrings.T("Schachturnier");

        CreateStandingsSheet(workbook, tournament, standings);

        // Each round gets a sheet named after its number, so two rounds with the same number would
        // ask for a duplicate sheet name, which a workbook does not allow.
        foreach (var round in rounds.OrderBy(r => r.RoundNumber))
            CreateRoundSheet(workbook, round);

        workbook.SaveAs(filePath);
    }

    private static void CreateStandingsSheet(XLWorkbook workbook, Tournament t,
        List<TournamentPlayer> standings)
    {
        var ws = workbook.Worksheets.Add(ExportStrings.T("Tabelle"));
        ws.Cell(1, 1).Value = t.Name;
        // The merge spans nine columns to match the nine standings headers below.
        ws.Range(1, 1, 1, 9).Merge();
        ws.Cell(1, 1).Style.Font.SetBold(true).Font.SetFontSize(16)
            .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

        var info = $"{ExportStrings.T("Ort")}: {t.Location ?? "-"} | {ExportStrings.T("Start")}: {t.StartDate:dd.MM.yyyy}";
        if (!string.IsNullOrWhiteSpace(t.Arbiter)) info += $" | {ExportStrings.T("Schiedsrichter")}: {t.Arbiter}";
        ws.Cell(2, 1).Value = info;
        ws.Range(2, 1, 2, 9).Merge();
        ws.Cell(2, 1).Style.Font.SetItalic(true).Font.SetFontColor(XLColor.Gray)
            .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

        int row = 4;
        var headers = new[]
        {
            ExportStrings.T("Rang"), ExportStrings.T("Titel"), ExportStrings.T("Name"), ExportStrings.T("Verein"), "Elo", ExportStrings.T("Punkte"),
            ExportStrings.T("BH-1"), ExportStrings.T("BH"), ExportStrings.T("Neustädtl.")
        };
        for (int col = 0; col < headers.Length; col++)
        {
            var cell = ws.Cell(row, col + 1);
            cell.Value = headers[col];
            cell.Style.Font.SetBold(true).Font.SetFontColor(XLColor.White)
                .Fill.SetBackgroundColor(XLColor.FromHtml("#1A3D1A"))
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        }
        row++;

        // Rank comes from list order alone, so the caller must pass standings already sorted, and
        // tied players still get consecutive ranks.
        int rank = 1;
        foreach (var tp in standings)
        {
            // Odd ranks stay white and even ranks are shaded, so rank 1 is white and rank 2 is
            // grey.
            var bgColor = rank % 2 == 0
                ? XLColor.FromHtml("#F0F0F0")
                : XLColor.White;
            ws.Cell(row, 1).Value = rank++;
            ws.Cell(row, 2).Value = tp.Player.Title ?? "";
            ws.Cell(row, 3).Value = tp.Player.FullName;
            ws.Cell(row, 4).Value = tp.Player.Club ?? "";
            // A missing rating is written as the text "-", while known ratings are also written as
            // text rather than numbers.
            ws.Cell(row, 5).Value = tp.RatingAtStart?.ToString() ?? "-";
            ws.Cell(row, 6).Value = tp.Points;
            // Tiebreak scores are rounded to two decimals, while points are written unrounded.
            ws.Cell(row, 7).Value = Math.Round(tp.BuchholzCut1, 2);
            ws.Cell(row, 8).Value = Math.Round(tp.BuchholzFull, 2);
            ws.Cell(row, 9).Value = Math.Round(tp.SonnebornBerger, 2);
            ws.Cell(row, 6).Style.Font.SetBold(true);

            for (int col = 1; col <= 9; col++)
                ws.Cell(row, col).Style.Fill.SetBackgroundColor(bgColor);
            row++;
        }

        // Footer with timestamp
        row++;
        ws.Cell(row, 1).Value = ExportStrings.T("Erstellt: {0} · Pribeno TM", $"{DateTime.Now:dd.MM.yyyy HH:mm}");
        ws.Range(row, 1, row, 9).Merge();
        ws.Cell(row, 1).Style.Font.SetItalic(true).Font.SetFontColor(XLColor.Gray);

        // Borders for data
        var dataRange = ws.Range(4, 1, row - 2, 9);
        dataRange.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
        dataRange.Style.Border.SetInsideBorder(XLBorderStyleValues.Hair);
        // Minimum widths are applied after auto-fit so that short names and clubs still leave
        // readable columns.
        ws.Columns().AdjustToContents();
        ws.Column(3).Width = Math.Max(ws.Column(3).Width, 26);
        ws.Column(4).Width = Math.Max(ws.Column(4).Width, 20);
    }

    private static void CreateRoundSheet(XLWorkbook workbook, Round round)
    {
        var ws = workbook.Worksheets.Add(ExportStrings.T("Runde {0}", round.RoundNumber));
        ws.Cell(1, 1).Value = ExportStrings.T("Runde {0}", round.RoundNumber);
        ws.Range(1, 1, 1, 4).Merge();
        ws.Cell(1, 1).Style.Font.SetBold(true).Font.SetFontSize(14);

        if (round.Date.HasValue)
        {
            ws.Cell(2, 1).Value = round.Date.Value.ToString("dd.MM.yyyy");
            ws.Range(2, 1, 2, 4).Merge();
            ws.Cell(2, 1).Style.Font.SetItalic(true);
        }

        // The header moves up to row 3 when there is no date line in row 2.
        int row = round.Date.HasValue ? 4 : 3;
        string[] headers = { ExportStrings.T("Brett"), ExportStrings.T("Weiß"), ExportStrings.T("Ergebnis"), ExportStrings.T("Schwarz") };
        for (int col = 0; col < headers.Length; col++)
        {
            var cell = ws.Cell(row, col + 1);
            cell.Value = headers[col];
            cell.Style.Font.SetBold(true).Font.SetFontColor(XLColor.White)
                .Fill.SetBackgroundColor(XLColor.FromHtml("#1A3D1A"))
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        }
        row++;

        var dataStart = row;
        foreach (var p in round.Pairings.OrderBy(p => p.BoardNumber))
        {
            ws.Cell(row, 1).Value = p.BoardNumber;
            ws.Cell(row, 2).Value = p.WhitePlayer?.Player.FullName ?? "-";
            ws.Cell(row, 3).Value = p.Result.ToDisplayString();
            // For a bye, the black cell shows the localized bye label instead of an opponent.
            ws.Cell(row, 4).Value = p.IsBye ? ExportStrings.T("Freilos") : (p.BlackPlayer?.Player.FullName ?? "-");
            ws.Cell(row, 3).Style.Font.SetBold(true).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            if (p.IsBye) ws.Cell(row, 4).Style.Font.SetItalic(true);
            row++;
        }

        // Borders are drawn only when at least one pairing was written. The range starts one row
        // above dataStart so the header row is framed too.
        if (row > dataStart)
        {
            var range = ws.Range(dataStart - 1, 1, row - 1, 4);
            range.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
            range.Style.Border.SetInsideBorder(XLBorderStyleValues.Hair);
        }
        ws.Columns().AdjustToContents();
        ws.Column(2).Width = Math.Max(ws.Column(2).Width, 22);
        ws.Column(4).Width = Math.Max(ws.Column(4).Width, 22);
    }
}
