namespace Pribeno.Export.Dsb;

/// <summary>v0.6.36g — DWZ/DSB жагсаалт валидацийн алдаа/сэрэмжлүүлэг.</summary>
/// <param name="Kind">Алдаа/сэрэмжлүүлгийн ангилал.</param>
/// <param name="Detail">Хүн ойлгох тайлбар.</param>
public sealed record DwzReportIssue(DwzReportIssueKind Kind, string Detail);
