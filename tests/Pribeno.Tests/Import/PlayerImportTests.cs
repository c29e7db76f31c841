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
}
