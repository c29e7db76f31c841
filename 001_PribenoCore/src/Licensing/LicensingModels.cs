/*
 * Defines the licensing vocabulary. Entitlement holds string keys for features and for two
 * editions, and Feature enumerates licensable capabilities. LicenseEdition ranks the editions, and
 * LicenseViolationReason tells whether access is missing or has lapsed. Entitlement keys and
 * Feature members do not match one to one by name. For example, Team pairs with TeamTournament,
 * and TrfImport, DwzExport, FideListSync and DwzOnlineSubmit have no same-named key.
 */
namespace Pribeno.Core.Licensing;

/// <summary>
/// These are const fields, so their values are copied into any assembly that uses them at compile
/// time; changing a value requires rebuilding those assemblies.
/// </summary>
public static class Entitlement
{
    public const string DoubleRoundRobin = "FEATURE_DOUBLE_RR";
    public const string Knockout = "FEATURE_KNOCKOUT";
    public const string Team = "FEATURE_TEAM";
    public const string Serpentine = "FEATURE_SERPENTINE";
    public const string Burstein = "FEATURE_BURSTEIN";
    public const string ManualPairing = "FEATURE_MANUAL_PAIRING";
    public const string Absence = "FEATURE_ABSENCE";
    public const string TiebreakConfig = "FEATURE_TIEBREAK_CONFIG";
    public const string CrossTable = "FEATURE_CROSSTABLE";
    public const string Dwz = "FEATURE_DWZ";
    public const string Elo = "FEATURE_ELO";
    public const string RatingPreview = "FEATURE_RATING_PREVIEW";
    public const string DsbSearch = "FEATURE_DSB_SEARCH";
    public const string FideSearch = "FEATURE_FIDE_SEARCH";
    public const string ClubImport = "FEATURE_CLUB_IMPORT";
    public const string Pdf = "FEATURE_PDF";
    public const string Xlsx = "FEATURE_XLSX";
    public const string Trf = "FEATURE_TRF";
    public const string TournamentReport = "FEATURE_TOURNAMENT_REPORT";
    public const string PrintAllRounds = "FEATURE_PRINT_ALL_ROUNDS";
    public const string LogoBranding = "FEATURE_LOGO_BRANDING";
    public const string UnlimitedPlayers = "FEATURE_UNLIMITED_PLAYERS";
    public const string AllThemes = "FEATURE_ALL_THEMES";
    public const string UnbrandedExport = "FEATURE_UNBRANDED_EXPORT";
    public const string Sync = "FEATURE_SYNC";
    public const string SyncMulti = "FEATURE_SYNC_MULTI";
    public const string PlayerDbMedium = "FEATURE_PLAYERDB_100";
    public const string PlayerDbLarge = "FEATURE_PLAYERDB_1000";
    public const string DisplayBoard = "FEATURE_DISPLAY_BOARD";
    /// <summary>
    /// Unlike the keys above, which carry a FEATURE_ prefix, these two carry an EDITION_ prefix and
    /// name editions rather than features.
    /// </summary>
    public const string EditionVerein = "EDITION_VEREIN";
    public const string EditionProfi = "EDITION_PROFI";
}

/// <summary>
/// Members take implicit values from 0 in declaration order, so inserting or reordering one changes
/// the numeric value of every member after it.
/// </summary>
public enum Feature
{
    DoubleRoundRobin,
    Knockout,
    TeamTournament,
    Serpentine,
    BursteinPairing,
    ManualPairing,
    AbsenceWithdrawal,
    TiebreakConfig,
    CrossTable,
    DwzCalculation,
    EloCalculation,
    RatingPreview,
    DsbSearch,
    FideSearch,
    ClubImport,
    PdfExport,
    XlsxExport,
    TrfExport,
    TrfImport,
    TournamentReport,
    PrintAllRounds,
    LogoBranding,
    UnbrandedExport,
    DwzExport,
    FideListSync,
    DwzOnlineSubmit,
    UnlimitedPlayers,
    AllThemes,
    PlayerDbMedium,
    PlayerDbLarge,
    DisplayBoard,
    MultiDeviceSync,
    MultiDeviceSyncMulti,
}

/// <summary>
/// The explicit values rise with the edition, so comparing the underlying integers orders Free
/// below Verein below Profi.
/// </summary>
public enum LicenseEdition
{
    Free = 0,
    Verein = 10,
    Profi = 20,
}

/// <summary>
/// Distinguishes a feature that was never licensed from one whose subscription has run out.
/// </summary>
public enum LicenseViolationReason
{
    NotLicensed,
    SubscriptionExpired
}
