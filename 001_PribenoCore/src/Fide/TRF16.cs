namespace Pribeno.Core.Fide;

/// <summary>
/// Record codes (first three columns of a line) of the FIDE TRF-16 format, its TRF-2026
/// additions and the bbpPairings/JaVaFo extension records.
/// </summary>
public static class TRF16
{
    public const string StartOfEntryLine = "###";

    // Tournament identification
    public const string NameOfTournament = "012";
    public const string City = "022";
    public const string Federation = "032";
    public const string StartDate = "042";
    public const string EndDate = "052";
    public const string NumberOfPlayers = "062";
    public const string NumberOfTeams = "082";
    public const string ChiefArbiter = "102";

    // TRF-2026 header records
    public const string RoundsNo = "142";
    public const string Pairing_system_code_characters_word = "162";
    public const string StartingRank = "172";
    public const string PairingController = "182";
    public const string TournamentType = "192";
    public const string TieBreakDefinition = "202";
    public const string RankTiebreakDefinition = "212";
    public const string TimeSchedule = "222";
    public const string Board_colour_sequence = "232";
    public const string Team_scoring = "362";

    // Data records
    public const string TeamStats_Version012 = "001";
    public const string TeamStats_Version13 = "013";
    public const string CompleteTeamStats = "310";
    public const string Bye = "240";
    public const string Accelerations = "250";
    public const string Forbidden_pair = "260";

    // bbpPairings / JaVaFo extension records
    public const string NtuQuantity = "XXR";
    public const string Tour_rule1 = "XXC";
    public const string Acceleration_flag = "XXA";
}
