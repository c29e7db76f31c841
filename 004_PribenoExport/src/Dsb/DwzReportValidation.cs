namespace Pribeno.Export.Dsb;

/// <summary>v0.6.36g — DWZ/DSB жагсаалт валидацийн үр дүн.</summary>
public sealed class DwzReportValidation
{
    /// <summary>Жагсаалт үүсгэхийг хориглох алдаанууд.</summary>
    public List<DwzReportIssue> Errors { get; } = new();

    /// <summary>Хориглохгүй сэрэмжлүүлгүүд.</summary>
    public List<DwzReportIssue> Warnings { get; } = new();

    /// <summary><see cref="Errors"/> хоосон бол хүчинтэй.</summary>
    public bool IsValid => Errors.Count == 0;
}
