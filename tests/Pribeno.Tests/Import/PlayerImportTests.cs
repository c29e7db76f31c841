/*
 * Checks the player import. A freshly generated template must read back as exactly its one sample
 * row, including DWZ, FIDE rating and FIDE id. An Excel sheet and a tab-separated file built by
 * hand must keep each column on its header's position, even across an empty header cell or an
 * empty first data cell.
 */
using Pribeno.WPF.Services;

namespace Pribeno.Tests.Import;

public class PlayerImportTests
{
    [Fact]
    public void TemplateReadsBackWithItsSampleRowIncludingTheFideRating()
    {
        var path = Path.Combine(Path.GetTempPath(), $"pribeno-{Guid.NewGuid():N}.xlsx");
        try
        {
            PlayerImportService.GenerateTemplate(path);
            var (players, error) = PlayerImportService.ParseFile(path);
            Assert.Null(error);
            var p = Assert.Single(players);
            Assert.Equal(("Müller", 1850, 2250, "4600123"), (p.LastName, p.DwzRating, p.FideRating, p.FideId));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ColumnsKeepTheirPlacesAcrossAnEmptyHeaderCellAndAnEmptyFirstCell()
    {
        var path = Path.Combine(Path.GetTempPath(), $"pribeno-{Guid.NewGuid():N}");
        try
        {
            using (var wb = new ClosedXML.Excel.XLWorkbook())
            {
                var ws = wb.AddWorksheet("Spieler");
                // Column 2 has no header, so the "x" below it must be ignored and the first name
                // must still come from column 3.
                ws.Cell(1, 1).Value = "Nachname"; ws.Cell(1, 3).Value = "Vorname"; ws.Cell(1, 4).Value = "DWZ";
                ws.Cell(2, 1).Value = "Berg"; ws.Cell(2, 2).Value = "x"; ws.Cell(2, 3).Value = "Anna"; ws.Cell(2, 4).Value = 1700;
                wb.SaveAs(path + ".xlsx");
            }
            // The data row starts with an empty club cell. A reader that skipped leading blanks
            // would shift the last name into the club column.
            File.WriteAllText(path + ".csv", "Verein\tNachname\tVorname\tDWZ\n\tBerg\tAnna\t1700\n");

            foreach (var file in new[] { path + ".xlsx", path + ".csv" })
            {
                var p = Assert.Single(PlayerImportService.ParseFile(file).Players);
                Assert.Equal(("Berg", "Anna", 1700), (p.LastName, p.FirstName, p.DwzRating));
            }
        }
        finally { File.Delete(path + ".xlsx"); File.Delete(path + ".csv"); }
    }
}
