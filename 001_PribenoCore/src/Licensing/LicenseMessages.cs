/*
 * Three constant tables for licensing: status codes, fixed English message parts and entitlement
 * aliases. As const strings they are inlined into callers at compile time, and each EntitlementMap
 * entry always equals the Entitlement constant it names.
 */
namespace Pribeno.Core.Licensing;

/// <summary>Result codes of the licence server's key validation and machine activation.</summary>
internal static class KeygenCodes
{
    /// <summary>
    /// Each code is an upper-case string with underscores; a code not listed here has no constant
    /// to match.
    /// </summary>
    public const string Valid = "VALID";
    public const string NotFound = "NOT_FOUND";
    public const string Suspended = "SUSPENDED";
    public const string Expired = "EXPIRED";
    public const string Banned = "BANNED";
    public const string NetworkError = "NETWORK_ERROR";
}

/// <summary>Texts of the activation results.</summary>
internal static class LicenseMessages
{
    public const string EnterKey = "No license key entered.";
    public const string NotConfigured = "License server is not configured.";
    public const string DeviceLimit = "The maximum number of machines for this license is already reached.";
    /// <summary>
    /// ActivationFailed and DownloadFailed end with ": " and serve as prefixes for a detail text
    /// appended after them.
    /// </summary>
    public const string ActivationFailed = "Machine activation failed: ";
    public const string KeyNotFound = "The license key is not known.";
    public const string KeySuspended = "The license is suspended.";
    public const string KeyExpired = "The license has expired.";
    public const string ServerUnreachable = "The license server could not be reached.";
    /// <summary>
    /// UnexpectedCode opens a parenthesis that UnexpectedCodeSuffix closes, so the code goes
    /// between them: with "X" the text reads "The license could not be validated (X)."
    /// </summary>
    public const string UnexpectedCode = "The license could not be validated (";
    public const string UnexpectedCodeSuffix = ").";
    public const string DownloadFailed = "Checkout failed: ";
    /// <summary>
    /// Same text as the error LicenseFile.VerifyAndParse sets for a bad file, so both cases show
    /// one message.
    /// </summary>
    public const string NoFingerprint = "Invalid license file.";
    /// <summary>
    /// Starts with a space so it can follow a word: "Profi" gives "Profi license activated
    /// successfully."
    /// </summary>
    public const string ActivatedCoverage = " license activated successfully.";
    /// <summary>
    /// nameof yields "Free", "Verein" and "Profi", so renaming a LicenseEdition member changes the
    /// displayed text.
    /// </summary>
    public const string EditionFree = nameof(LicenseEdition.Free);
    public const string EditionVerein = nameof(LicenseEdition.Verein);
    public const string EditionProfi = nameof(LicenseEdition.Profi);
}

/// <summary>The entitlement ids of <see cref="Entitlement"/> under the names the licence service maps features to.</summary>
internal static class EntitlementMap
{
    /// <summary>
    /// Each alias keeps the Entitlement value, so changing an id in Entitlement changes it here as
    /// well.
    /// </summary>
    public const string PairingDoubleRoundRobin = Entitlement.DoubleRoundRobin;
    public const string PairingKnockout = Entitlement.Knockout;
    public const string PairingTeams = Entitlement.Team;
    public const string PairingSerpentine = Entitlement.Serpentine;
    public const string PairingBurstein = Entitlement.Burstein;
    public const string PairingManual = Entitlement.ManualPairing;
    public const string PairingWithdraw = Entitlement.Absence;
    public const string PairingTiebreaks = Entitlement.TiebreakConfig;
    public const string PairingCrosstable = Entitlement.CrossTable;
    public const string RatingDwz = Entitlement.Dwz;
    public const string RatingElo = Entitlement.Elo;
    public const string RatingPreview = Entitlement.RatingPreview;
    public const string RatingDsbSearch = Entitlement.DsbSearch;
    public const string RatingFideSearch = Entitlement.FideSearch;
    public const string RatingClubImport = Entitlement.ClubImport;
    public const string ExportPdf = Entitlement.Pdf;
    public const string ExportXlsx = Entitlement.Xlsx;
    public const string ExportTrf = Entitlement.Trf;
    public const string ExportReport = Entitlement.TournamentReport;
    public const string ExportPrintFull = Entitlement.PrintAllRounds;
    public const string ExportLogoUpload = Entitlement.LogoBranding;
    public const string ExportNoBranding = Entitlement.UnbrandedExport;
    public const string PlayersUnlimited = Entitlement.UnlimitedPlayers;
    public const string ThemesAll = Entitlement.AllThemes;
    public const string SyncEnabled = Entitlement.Sync;
    public const string SyncMulti = Entitlement.SyncMulti;
    /// <summary>
    /// PlayerDb100 and PlayerDbUnlimited point to PlayerDbMedium and PlayerDbLarge; only the names
    /// differ.
    /// </summary>
    public const string PlayerDb100 = Entitlement.PlayerDbMedium;
    public const string PlayerDbUnlimited = Entitlement.PlayerDbLarge;
    public const string DisplayBoard = Entitlement.DisplayBoard;
    public const string EditionVerein = Entitlement.EditionVerein;
    public const string EditionProfi = Entitlement.EditionProfi;
}
