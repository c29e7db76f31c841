/*
 * Fixed English message texts, returned as literals and not looked up through LocalizationManager.
 */
namespace Pribeno.Core.Importer;

/// <summary>Texts of the messages that refuse round generation.</summary>
internal static class Labels
{
    public static string CannotGenerateRoundTournamentFinished => "The tournament is finished; no further round can be generated.";
    public static string CannotGenerateRoundAllRoundsPlayed => "All rounds have already been generated.";
    /// <summary>
    /// A status word rather than a full refusal message.
    /// </summary>
    public static string RoundStatusInProgress => "in progress";
    public static string CannotGenerateRoundMissingPairings => "Enter all results of the current round before generating the next one.";
}
