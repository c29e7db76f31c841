using System.IO;
using System.Xml.Linq;
using Pribeno.Core.Licensing;

namespace Pribeno.Export.Dsb;

/// <summary>
/// v0.6.36g — Жагсаалтыг тохируулсан тээврээр (<see cref="IDsbReportTransport"/>) DSB-д илгээх үйлчилгээ.
/// Илгээхийн өмнө <see cref="DwzReportValidator"/>-оор шалгана.
/// </summary>
public static class DsbSubmissionService
{
    private static IDsbReportTransport? _transport;

    /// <summary>Тээвэр (Transport). null бол <see cref="CanSubmit"/> false,
    /// <see cref="SubmitOnlineAsync"/> <see cref="InvalidOperationException"/>.</summary>
    public static IDsbReportTransport? Transport
    {
        get => _transport;
        set => _transport = value;
    }

    /// <summary>Тээвэр тохируулагдсан эсэх.</summary>
    public static bool CanSubmit => Transport is not null;

    /// <summary>
    /// Мэдэгдлийг тээврээр илгээх.
    /// <paramref name="input"/>-д <c>FileUuid == null</c> бол шинэ GUID оноож илгээнэ.
    /// </summary>
    /// <exception cref="InvalidOperationException">Тээвэр тохируулагдаагүй, эсвэл мэдэгдэл
    /// валидацид алдаатай.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="ct"/> цуцлагдсан.</exception>
    public static async Task<DsbSubmissionResult> SubmitOnlineAsync(DwzReportInput input, CancellationToken ct = default)
    {
        // Submitting needs both the offline XML feature and the online monitoring feature.
        LicenseService.Instance.RequireFeature(Feature.DwzExport);
        LicenseService.Instance.RequireOnlineFeature(Feature.DwzOnlineSubmit);
        // The transport is read once, so a later change to it cannot affect this call.
        IDsbReportTransport transport = Transport
            ?? throw new InvalidOperationException("DSB мэдэгдэл илгээх транспорт тохируулагдаагүй байна.");

        DwzReportValidation validation = DwzReportValidator.Validate(input);
        if (!validation.IsValid)
        {
            throw new InvalidOperationException("Жагсаалт үүсгэхээс өмнө засмай алдаа: "
                + string.Join("; ", validation.Errors.Select(e => $"{e.Kind} {e.Detail}".Trim())));
        }

        // The same uuid goes into both the XML and the file name, so the two always match.
        Guid uuid = input.FileUuid ?? Guid.NewGuid();
        // A copy is made instead of changing the caller's input, so the caller's FileUuid stays
        // null; the copy must list every field, or any field left out is lost.
        DwzReportInput reportInput = input.FileUuid is null
            ? new DwzReportInput
            {
                Tournament = input.Tournament, Players = input.Players, Rounds = input.Rounds,
                TeamMatches = input.TeamMatches, System = input.System, Sender = input.Sender,
                CreationUtc = input.CreationUtc, FileUuid = uuid,
            }
            : input;
        XDocument document = DwzReportWriter.Build(reportInput);
        string fileName = $"{SanitizeForFileName(input.Tournament.Name)}_{uuid:N}.xml";

        return await transport.SubmitAsync(document, fileName, ct).ConfigureAwait(false);
    }

    /// <summary>Файлын нэрэнд хориотой тэмдэгт болон зайг '_' болгож, 60 тэмдэгтээр хязгаарлана.</summary>
    private static string SanitizeForFileName(string raw)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string cleaned = new(raw.Trim().Select(ch => invalid.Contains(ch) || ch == ' ' ? '_' : ch).ToArray());
        // Names longer than 60 characters are cut, e.g. a 75-character name keeps its first 60.
        return cleaned.Length > 60 ? cleaned[..60] : cleaned;
    }
}
