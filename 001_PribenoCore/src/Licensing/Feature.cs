/*
 * Lists the product features as an enum, separate from the string constants in Entitlement, and
 * the names differ between the two, for example TeamTournament against FEATURE_TEAM. No member has
 * an explicit value, so each is numbered by position, starting from DoubleRoundRobin = 0.
 */
namespace Pribeno.Core.Licensing;

/// <summary>
/// Atomare Produktberechtigungen.
/// </summary>
public enum Feature
{
    // ----- Turnier-Modi + Engine-Features -----
    DoubleRoundRobin,
    Knockout,
    TeamTournament,
    Serpentine,
    BursteinPairing,
    ManualPairing,
    AbsenceWithdrawal,
    TiebreakConfig,

    // ----- Auswertung / Berechnung -----
    CrossTable,
    DwzCalculation,
    EloCalculation,
    RatingPreview,

    // ----- Datenimport + Datenbank-Suche -----
    DsbSearch,
    FideSearch,
    ClubImport,

    // ----- Druck + Datenaustausch -----
    PdfExport,
    XlsxExport,
    TrfExport,
    TrfImport,

    // ----- Berichte -----
    TournamentReport,
    PrintAllRounds,

    // ----- Branding + Export-Schutz -----
    LogoBranding,
    UnbrandedExport,

    // ----- Schachbund-Serveranbindung -----
    DwzExport,
    FideListSync,
    DwzOnlineSubmit,

    // ----- Limits -----
    UnlimitedPlayers, // keine Beschraenkung der Spielerzahl pro Turnier
    AllThemes, // Zugriff auf alle Designs
    PlayerDbMedium, // 100+ Spieler in der lokalen Spielerdatenbank
    PlayerDbLarge, // >= 1.000 Spieler
    DisplayBoard, // Anzeige des Tabellenstandes auf einem Bildschirm
    DataExport, // Uebergabe der wichtigsten Turnierdaten in ein Tabellen/Datenbank-Format

    // ----- Multi-Geraete -----
    MultiDeviceSync,
    /// <summary>
    /// Adding a member anywhere but the end shifts every later number, which changes any feature
    /// stored or sent as an integer.
    /// </summary>
    MultiDeviceSyncMulti
}
