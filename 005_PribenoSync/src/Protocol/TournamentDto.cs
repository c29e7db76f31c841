namespace Pribeno.Sync.Protocol;

/// <summary>
/// Lightweight DTO for tournament metadata in the sync protocol.
/// </summary>
public sealed record TournamentDto(
    string Uid,
    string Name,
    string Location,
    string Mode,
    bool IsTeamTournament,
    int TeamBoardCount,
    string PairingMethod,
    int CurrentRound,
    int TotalRounds,
    bool IsFinished,
    List<string> TiebreakLabels,
    int BracketSize,
    bool KoTieBreakEnabled,
    int KoMaxTieBreaks);
