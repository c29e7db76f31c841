/*
 * Builds an in-memory workbook, fills it and saves it to a file, and does this only after the
 * licence check for the Excel export feature has run. Export drives everything. It sets the
 * workbook properties, then adds the standings sheet, then adds one pairing sheet per round in
 * ascending round number, so the tabs appear in that order. Both sheet builders receive the same
 * workbook and add their own worksheet to it. Neither writes to the other's sheet. The standings
 * are written in the order they are given, and their rank comes from that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Resources;
using Pribeno.Core.Models;
using Pribeno.Export.Localization;

namespace Pribeno.Export
{
    public static class ExcelExportService
    {
        public static void Export(Tournament tournament, List<TournamentPlayer> standings, List<Round> rounds, string filePath)
        {
            // The licence check runs before the workbook exists. If it throws, no file is created
            // or overwritten.
            Core.Licensing.LicenseService.Instance.RequireFeature(Core.Licensing.Feature.ExcelExport);
            // The using declaration disposes the workbook when Export returns, which is after
            // SaveAs.
            using var workbook = new XLWorkbook();
            workbook.Properties.Author = StringResources.GetString000();
            workbook.Properties.Title = tournament.Name;
            workbook.Properties.Subject = ExportStrings.T(StringResources.GetString001());

            // The standings sheet is added first, so it is the first tab in the saved file.
            CreateCrosstable(workbook, tournament, standings);

            foreach (var round in rounds.OrderBy(r => r.RoundNumber))
            {
                CreateRoundPairing(workbook, round);
            }

            workbook.SaveAs(filePath);
        }

        /// <summary>
        /// The sheet layout is: title on row 1 and tournament details on row 2, each merged across
        /// the nine table columns. Row 3 is blank, row 4 holds the headers, players start on row 5,
        /// and a footer follows after one blank row.
        /// </summary>
        private static void CreateCrosstable(XLWorkbook workbook, Tournament tournament, List<TournamentPlayer> standings)
        {
            var ws = workbook.Worksheets.Add(ExportStrings.T(StringResources.GetString002()));

            ws.Cell(1, 1).Value = tournament.Name;
            ws.Range(1, 1, 1, 9).Merge();
            ws.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(16).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

            // A null Location is replaced by a fallback string. The arbiter part is appended only
            // when Arbiter has visible text.
            var info = ExportStrings.T(StringResources.GetString003()) + StringResources.GetString004() + (tournament.Location ?? StringResources.GetString005()) +
                       StringResources.GetString006() + ExportStrings.T(StringResources.GetString007()) + StringResources.GetString004() + tournament.StartDate.ToString(StringResources.GetString008());
            if (!string.IsNullOrWhiteSpace(tournament.Arbiter))
                info += StringResources.GetString006() + ExportStrings.T(StringResources.GetString009()) + StringResources.GetString004() + tournament.Arbiter;
            ws.Cell(2, 1).Value = info;
            ws.Range(2, 1, 2, 9).Merge();
            ws.Cell(2, 1).Style.Font.SetItalic().Font.SetFontColor(XLColor.Gray).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

            int row = 4;
            var headers = new[] {
                ExportStrings.T(StringResources.GetString010()),
                ExportStrings.T(StringResources.GetString011()),
                ExportStrings.T(StringResources.GetString012()),
                ExportStrings.T(StringResources.GetString013()),
                StringResources.GetString014(),
                ExportStrings.T(StringResources.GetString015()),
                ExportStrings.T(StringResources.GetString016()),
                ExportStrings.T(StringResources.GetString017()),
                ExportStrings.T(StringResources.GetString018())
            };
            for (int c = 0; c < headers.Length; c++)
            {
                var cell = ws.Cell(row, c + 1);
                cell.Value = headers[c];
                cell.Style.Font.SetBold().Font.SetFontColor(XLColor.White)
                    .Fill.SetBackgroundColor(XLColor.FromHtml(StringResources.GetString019()))
                    .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            }
            row++;

            // Rank is the player's position in the standings list plus one. The list is not sorted
            // here, so the caller must pass it already ordered.
            int rank = 1;
            foreach (var p in standings)
            {
                // The colour is chosen before rank is incremented. For example, ranks 1 and 3 get
                // white and rank 2 gets the alternate fill.
                var bg = rank % 2 == 0 ? XLColor.FromHtml(StringResources.GetString020()) : XLColor.White;

                ws.Cell(row, 1).Value = rank++;
                ws.Cell(row, 2).Value = p.Player.Title ?? StringResources.GetString021();
                ws.Cell(row, 3).Value = p.Player.FullName;
                ws.Cell(row, 4).Value = p.Player.Club ?? StringResources.GetString021();
                // RatingAtStart is nullable. An unrated player gets the fallback string instead of
                // a number.
                ws.Cell(row, 5).Value = p.RatingAtStart?.ToString() ?? StringResources.GetString005();
                ws.Cell(row, 6).Value = p.Points;
                // Tiebreak scores are rounded to two decimals, so 17.6667 is written as 17.67.
                ws.Cell(row, 7).Value = Math.Round(p.BuchholzCut1, 2);
                ws.Cell(row, 8).Value = Math.Round(p.BuchholzFull, 2);
                ws.Cell(row, 9).Value = Math.Round(p.SonnebornBerger, 2);
                ws.Cell(row, 6).Style.Font.SetBold();

                for (int c = 1; c <= 9; c++)
                    ws.Cell(row, c).Style.Fill.SetBackgroundColor(bg);
                row++;
            }

            // This leaves one empty row between the last player and the footer, which is stamped
            // with the current local time.
            row++;
            ws.Cell(row, 1).Value = ExportStrings.T(StringResources.GetString022(), DateTime.Now.ToString(StringResources.GetString023()));
            ws.Range(row, 1, row, 9).Merge();
            ws.Cell(row, 1).Style.Font.SetItalic().Font.SetFontColor(XLColor.Gray);

            // row - 2 is the last player row. With three players, the data is on rows 5 to 7, the
            // footer goes on row 9, and the bordered range is rows 4 to 7. With no players, only
            // header row 4 gets borders.
            var dataRange = ws.Range(4, 1, row - 2, 9);
            dataRange.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
            dataRange.Style.Border.SetInsideBorder(XLBorderStyleValues.Hair);

            // Columns are sized to their contents first. The name and club columns are then given
            // minimum widths.
            ws.Columns().AdjustToContents();
            ws.Column(3).Width = Math.Max(ws.Column(3).Width, 26);
            ws.Column(4).Width = Math.Max(ws.Column(4).Width, 20);
        }

        private static void CreateRoundPairing(XLWorkbook workbook, Round round)
        {
            // The sheet name and the title cell use the same format with the round number.
            var ws = workbook.Worksheets.Add(ExportStrings.T(StringResources.GetString024(), round.RoundNumber));

            ws.Cell(1, 1).Value = ExportStrings.T(StringResources.GetString024(), round.RoundNumber);
            ws.Range(1, 1, 1, 4).Merge();
            ws.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(14);

            if (round.Date.HasValue)
            {
                ws.Cell(2, 1).Value = round.Date.Value.ToString(StringResources.GetString008());
                ws.Range(2, 1, 2, 4).Merge();
                ws.Cell(2, 1).Style.Font.SetItalic();
            }

            // The header row is the first row after one blank row. That is row 4 when a date line
            // is present and row 3 when it is not.
            int row = round.Date.HasValue ? 4 : 3;
            var headers = new[] {
                ExportStrings.T(StringResources.GetString025()),
                ExportStrings.T(StringResources.GetString026()),
                ExportStrings.T(StringResources.GetString027()),
                ExportStrings.T(StringResources.GetString028())
            };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(row, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.SetBold().Font.SetFontColor(XLColor.White)
                    .Fill.SetBackgroundColor(XLColor.FromHtml(StringResources.GetString019()))
                    .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            }
            row++;

            // firstRow marks the first pairing row. It is compared later to tell whether any
            // pairing was written.
            var firstRow = row;
            foreach (var pairing in round.Pairings.OrderBy(p => p.BoardNumber))
            {
                ws.Cell(row, 1).Value = pairing.BoardNumber;
                ws.Cell(row, 2).Value = pairing.WhitePlayer?.Player.FullName ?? StringResources.GetString005();
                ws.Cell(row, 3).Value = pairing.Result.ToDisplayString();
                // For a bye, the black column shows the bye label in italics. A missing player on
                // either side shows the fallback string.
                ws.Cell(row, 4).Value = pairing.IsBye ? ExportStrings.T(StringResources.GetString029()) : (pairing.BlackPlayer?.Player.FullName ?? StringResources.GetString005());

                ws.Cell(row, 3).Style.Font.SetBold().Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                if (pairing.IsBye)
                    ws.Cell(row, 4).Style.Font.SetItalic();
                row++;
            }

            // Borders are drawn only when at least one pairing exists. They cover the header row
            // through the last pairing row. With a date and eight boards, that is rows 4 to 12.
            if (row > firstRow)
            {
                var range = ws.Range(firstRow - 1, 1, row - 1, 4);
                range.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
                range.Style.Border.SetInsideBorder(XLBorderStyleValues.Hair);
            }

            // As on the standings sheet, auto-fit is followed by minimum widths, here for the two
            // player-name columns.
            ws.Columns().AdjustToContents();
            ws.Column(2).Width = Math.Max(ws.Column(2).Width, 22);
            ws.Column(4).Width = Math.Max(ws.Column(4).Width, 22);
        }
    }
}
