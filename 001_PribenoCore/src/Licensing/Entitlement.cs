/*
 * Holds the string identifiers that a license token carries: feature flags start with FEATURE_ and
 * edition ids start with EDITION_. Every member is const, so its value is copied into each
 * referencing assembly at compile time, and changing a value means rebuilding those callers. A
 * token holds the string values, not the member names.
 */
namespace Pribeno.Core.Licensing;

/// <summary>
/// Atomare Berechtigungen fuer Features und Turnier-Modi, wie sie ein Lizenz-Token als Satz von
/// Entitlements traegt.
/// </summary>
public static class Entitlement
{
    #region Feature Entitlements

    // ----- Turnier-Modus + Engine-Features -----
    public const string DoubleRoundRobin = "FEATURE_DOUBLE_RR";
    public const string Knockout = "FEATURE_KNOCKOUT";
    public const string Team = "FEATURE_TEAM";
    public const string Serpentine = "FEATURE_SERPENTINE";
    public const string Burstein = "FEATURE_BURSTEIN";
    public const string ManualPairing = "FEATURE_MANUAL_PAIRING";

    // ----- CrossTable + DWZ-Rechner + Absence + Tiebreak-Config -----
    public const string Absence = "FEATURE_ABSENCE";
    public const string TiebreakConfig = "FEATURE_TIEBREAK_CONFIG";
    public const string CrossTable = "FEATURE_CROSSTABLE";
    public const string Dwz = "FEATURE_DWZ";

    // ----- ELO + Rating-Vorschau -----
    public const string Elo = "FEATURE_ELO";
    public const string RatingPreview = "FEATURE_RATING_PREVIEW";

    // ----- Import + Exportformate -----
    public const string DsbSearch = "FEATURE_DSB_SEARCH";
    public const string FideSearch = "FEATURE_FIDE_SEARCH";
    public const string ClubImport = "FEATURE_CLUB_IMPORT";
    public const string Pdf = "FEATURE_PDF";
    public const string Xlsx = "FEATURE_XLSX";
    public const string Trf = "FEATURE_TRF";

    // ----- Berichte, Branding, Limits -----
    public const string TournamentReport = "FEATURE_TOURNAMENT_REPORT";
    public const string PrintAllRounds = "FEATURE_PRINT_ALL_ROUNDS";
    public const string LogoBranding = "FEATURE_LOGO_BRANDING";
    public const string UnlimitedPlayers = "FEATURE_UNLIMITED_PLAYERS";
    public const string AllThemes = "FEATURE_ALL_THEMES";
    public const string UnbrandedExport = "FEATURE_UNBRANDED_EXPORT";

    // ----- Sync -----
    public const string Sync = "FEATURE_SYNC";

    /// <summary>
    /// SyncMulti is its own string, distinct from Sync, so a set that contains one does not contain
    /// the other.
    /// </summary>
    public const string SyncMulti = "FEATURE_SYNC_MULTI";

    // ----- Spielerdatenbank -----
    public const string PlayerDbMedium = "FEATURE_PLAYERDB_100";
    /// <summary>
    /// Both player-database ids carry a size in the string itself, 100 and 1000, while the member
    /// names say Medium and Large.
    /// </summary>
    public const string PlayerDbLarge = "FEATURE_PLAYERDB_1000";

    // ----- Tabellenanzeige auf einem Zweitschirm -----
    public const string DisplayBoard = "FEATURE_DISPLAY_BOARD";

    // ----- Datenexport -----
    public const string DataExport = "FEATURE_DATA_EXPORT";
    #endregion Feature Entitlements

    #region Editions

    // ----- Edition Ids -----

    public const string EditionVerein = "EDITION_VEREIN";

    /// <summary>
    /// Edition ids sit beside the feature ids in the same class; only the EDITION_ prefix tells
    /// them apart.
    /// </summary>
    public const string EditionProfi = "EDITION_PROFI";

    #endregion Editions
}
