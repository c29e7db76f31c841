/*
 * Fixed English texts and number formats placed into messages, notes and TRF output. The engine,
 * BBP and TRF entries are parameterless methods rather than properties.
 */
namespace Pribeno.Core.Localization;

/// <summary>Texts the core's engines and services put into messages, notes and TRF files.</summary>
internal static class Strings
{
    public static string Service_NoRating => "No rating";
    public static string Service_NoGames => "No rated games";
    /// <summary>Number format for expected scores.</summary>
    public static string RoundToHalf => "0.00";
    /// <summary>
    /// A composite format where {0} is the board number and {1} the team match, e.g. "Board 3 not
    /// found in team match 12."
    /// </summary>
    public static string Team_BoardNotFoundFormat => "Board {0} not found in team match {1}.";

    public static string Engine_BbpppNotFoundUsingFallback() => "BBP binary not found; using Swiss fallback.";
    public static string Bbp_TempFolderName() => "PribenoBbpPairing";
    public static string Trf_TournamentName() => "Pribeno";
    public static string Trf_TypeDescription() => "Swiss-System";
    public static string Trf_DefaultTitle() => "-";
    public static string Trf_NameSeparator() => ", ";
    public static string Trf_UnknownPlayer() => "Unknown ";
    public static string Trf_PlaceholderPlayer() => "Placeholder ";
}
