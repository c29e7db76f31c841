namespace Pribeno.Export.Dsb;

/// <summary>
/// v0.6.36g — Жагсаалт DSB/DWZ-д илгээгдсэний үр дүн.
/// </summary>
/// <param name="Submitted">Илгээгдсэн эсэх.</param>
/// <param name="Message">Хэрэглэгчид харагдах үр дүн эсхүл алдааны мессеж.</param>
/// <param name="FileUuid">Илгээсэн жагсаалтын FileUuid.</param>
public sealed record DsbSubmissionResult(bool Submitted, string Message, Guid FileUuid);
