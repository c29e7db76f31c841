namespace Pribeno.Core.Services;

/// <summary>
///     Warnung, die beim Import von Turnierdaten zu einer Runde bzw. einem Spieler erzeugt wird.
/// </summary>
public sealed record TrfImportWarning(
    int? RoundNumber,
    int? PlayerRank,
    string Code,
    string Message);
