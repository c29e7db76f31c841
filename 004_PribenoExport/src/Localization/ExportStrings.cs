/*
 * Supplies the export texts in two groups: German texts that double as resource keys and are
 * translated through T for the current UI culture, and symbols, separators and number or date
 * formats used directly. T fills any placeholders through string.Format.
 */
using System.Globalization;
using System.Resources;

namespace Pribeno.Export.Localization;

/// <summary>
/// Экспортын текстүүд (нөөц файлаас).
/// </summary>
public static class ExportStrings
{
    // Keys of the texts looked up through T (the key is the German text).
    public const string Absent = "Abwesend";
    public const string Active = "Aktiv";
    public const string Black = "Schwarz";
    public const string Board = "Brett";
    public const string Buchholz = "BH";
    public const string BuchholzCut1 = "BH-1";
    public const string Bye = "Freilos";
    public const string ChiefArbiter = "Schiedsrichter";
    public const string ClubColumn = "Verein";
    /// <summary>
    /// Keys with placeholders such as {0} and {1} go through the argument overload of T; the
    /// placeholders survive a missing entry, since the bracketed fallback is formatted too.
    /// </summary>
    public const string Generated = "Erstellt: {0} · Pribeno TM";
    public const string Kreuztabelle = "Kreuztabelle nach Runde {0}";
    public const string Match = "Wettkampf {0}";
    public const string Meldeliste = "Meldeliste";
    public const string Members = "Spieler";
    public const string Mode = "Modus";
    public const string ModeSwiss = "Schweizer System";
    public const string Paarungen = "Paarungen";
    public const string PairingsForRound = "Paarungen Runde {0} von {1}";
    public const string ParticipantList = "Teilnehmerliste";
    public const string Place = "Ort";
    public const string PlayerName = "Name";
    public const string Points = "Punkte";
    public const string Rank = "Rang";
    public const string Result = "Ergebnis";
    public const string RoundNumber = "Runde {0}";
    public const string RoundWithDate = "Runde {0} – {1}";
    public const string SonnebornBerger = "Neustädtl.";
    public const string Status = "Status";
    public const string TabellenstandNachRunde = "Tabellenstand nach Runde {0}";
    public const string Team = "Mannschaft";
    public const string TeamPairings = "Mannschaftspaarungen Runde {0} von {1}";
    public const string TeamStandings = "Mannschaftstabelle nach Runde {0}";
    public const string Title = "Titel";
    public const string White = "Weiß";
    public const string Withdrawn = "Zurückgezogen";

    // Texts and formats used as they stand.
    public const string BerlinerPoints = "BW";
    public const string BoardPoints = "BP";
    public const string Dash = "–";
    public const string DashOnly = "-";
    public const string DateOnlyFormat = "dd.MM.yyyy";
    public const string Dwz = "DWZ";
    public const string Emdash = " — ";
    public const string Fide = "FIDE";
    /// <summary>
    /// Custom numeric formats: "0.#" prints 2.5 as "2.5" and 3 as "3", while TiebreakFormat "0.##"
    /// keeps up to two decimals, so 12.25 stays "12.25".
    /// </summary>
    public const string MatchPointsFormat = "0.#";
    public const string MatchPointsShort = "MP";
    public const string NotPlayed = "-:-";
    public const string PageSeparator = " / ";
    public const string ScoreFormat = "0.#";
    public const string Separator = " – ";
    public const string StartNo = "Nr.";
    public const string TeamScoreSeparator = " : ";
    public const string TiebreakFormat = "0.##";
    public const string UnknownTeam = "?";
    public const string Vs = ": ";
    /// <summary>
    /// Gives the day, month and year followed by hours and minutes, unlike DateOnlyFormat.
    /// </summary>
    public const string YearFormat = "dd.MM.yyyy HH:mm";

    /// <summary>
    /// Created once and shared by every call; the base name has to match the embedded resource's
    /// manifest name in this assembly.
    /// </summary>
    private static readonly ResourceManager _rm = new("Pribeno.Export.Localization.ExportStrings", typeof(ExportStrings).Assembly);

    /// <summary>Одоогийн соёлын хэлээр (CurrentUICulture) мессежийг авна.</summary>
    public static string T(string key)
    {
        // ResourceManager falls back from the UI culture through its parent cultures to the
        // neutral resources.
        string? s = _rm.GetString(key, CultureInfo.CurrentUICulture);
        // A key with no entry comes back in brackets, so T(Team) without a translation yields
        // "[Mannschaft]" and the gap shows in the output.
        return s ?? $"[{key}]";
    }

    /// <summary>Формат аргументтай мессеж (ж: {0}).</summary>
    public static string T(string key, params object[] args)
        => string.Format(T(key), args);
}
