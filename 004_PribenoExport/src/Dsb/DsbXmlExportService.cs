using System.Xml.Linq;
using Pribeno.Core.Licensing;

namespace Pribeno.Export.Dsb;

/// <summary>
/// v0.6.36g — DSB/DWZ рейтингийн жагсаалтыг XML файлаар үүсгэх үйлчилгээ —
/// <see cref="Feature.DwzExport"/> лицензэд холбогдох.
/// </summary>
public static class DsbXmlExportService
{
    /// <summary>
    /// <paramref name="input"/>-ыг DSB XML схемд бичиж, <paramref name="filePath"/>-д хадгалах.
    /// </summary>
    /// <exception cref="InvalidOperationException">Мэдэгдэл валидацид алдаатай.</exception>
    public static void Export(DwzReportInput input, string filePath)
    {
        // Checks the licence before validating, so an unlicensed caller gets no validation
        // details.
        LicenseService.Instance.RequireFeature(Feature.DwzExport);
        DwzReportValidation validation = DwzReportValidator.Validate(input);
        if (!validation.IsValid)
        {
            // All errors go into one message joined by "; ", so the user sees every problem at
            // once; warnings never block the export.
            string errors = string.Join("; ", validation.Errors.Select(e => $"{e.Kind} {e.Detail}".Trim()));
            throw new InvalidOperationException("Жагсаалт үүсгэхээс өмнө засмай алдаа: " + errors);
        }

        XDocument document = DwzReportWriter.Build(input);
        // Saving replaces any existing file at this path.
        document.Save(filePath);
    }
}
