/*
 * Entities for a tournament and each player's entry in it. Tournament carries settings grouped by
 * section, plus Rounds and TournamentPlayers lists that start empty rather than null.
 * TournamentPlayer keeps colour and opponent history as plain strings and derives LastColor,
 * ColorBalance and the opponent ids from them on every read. Most of its numeric fields after the
 * histories are written by TiebreakerCalculator.Recalculate.
 */
namespace Pribeno.Core.Models;

/// <summary>
/// A tournament with its settings, rounds and entrants.
/// </summary>
public class Tournament
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Location { get; set; }
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime? EndDate { get; set; }
    public string? Arbiter { get; set; }
    public string? Organizer { get; set; }
    public string? OrganizerContact { get; set; }
    public string? OrganizerAddress { get; set; }

    public TournamentMode Mode { get; set; }
    public PairingMethod PairingMethod { get; set; }
    public ScoreSystem ScoreSystem { get; set; }
    public TournamentCategory Category { get; set; }
    public RatingSystem RatingSystem { get; set; }
    public bool IsRated { get; set; }
    /// <summary>
    /// Defaults such as 7 rounds, a 1.0 bye value and 1400 for unrated players apply to any
    /// Tournament created without setting them.
    /// </summary>
    public int TotalRounds { get; set; } = 7;
    public int CurrentRound { get; set; }
    public bool IsFinished { get; set; }
    public double ByeValue { get; set; } = 1.0;
    public FirstRoundColorRule FirstRoundColor { get; set; }
    public int DefaultRatingUnrated { get; set; } = 1400;
    public bool AcceleratedPairing { get; set; }
    public List<TiebreakerType>? Tiebreakers { get; set; }
    public TiebreakUnplayedMode TiebreakUnplayedMode { get; set; }

    // Round robin
    public bool IsDoubleRoundRobin { get; set; }
    public RrPairingSystem RrPairingSystem { get; set; }

    // Knockout
    public int BracketSize { get; set; }
    public bool ThirdPlaceMatch { get; set; }
    public bool KoTieBreakEnabled { get; set; } = true;
    public int KoMaxTieBreaks { get; set; } = 2;
    public int KoTiebreakTimeSecs { get; set; } = 300;
    public int KoTiebreakIncrement { get; set; } = 3;
    public bool KoArmageddonEnabled { get; set; }
    public bool KoRandomDraw { get; set; }

    // Teams
    public bool IsTeamTournament { get; set; }
    public int TeamBoardCount { get; set; } = 4;
    public bool TeamIsRoundRobin { get; set; }
    public TeamScoringMode TeamScoringMode { get; set; }
    public TeamColorScheme TeamColorScheme { get; set; }
    public TeamKoTieBreakMode TeamKoTieBreakMode { get; set; }
    public TeamTiebreaker TeamTiebreaker1 { get; set; } = TeamTiebreaker.BoardPoints;
    public TeamTiebreaker TeamTiebreaker2 { get; set; } = TeamTiebreaker.BerlinerWertung;

    // Time control
    public TimeControl TimeControl { get; set; }
    public int TcSeconds { get; set; }
    public int TcIncrement { get; set; }
    public bool TcTwoPhase { get; set; }
    public int TcMoveLimit { get; set; } = 40;
    public int TcTime2Secs { get; set; }
    public int TcIncrement2 { get; set; }

    // Club protection and rules
    public bool ClubProtection { get; set; }
    public int ClubProtectionRounds { get; set; } = 3;
    public string RulesBody { get; set; } = string.Empty;
    public string RulesAssociation { get; set; } = string.Empty;
    public bool RulesNotationRequired { get; set; } = true;
    public bool RulesNoPhonesAllowed { get; set; } = true;
    public bool RulesAntiCheating { get; set; }
    public bool RulesAllowByes { get; set; } = true;

    // DSB rating report submission
    public string? DsbTournamentUuid { get; set; }
    public DateTime? DsbSubmittedAtUtc { get; set; }
    public string? DsbSubmittedFileUuid { get; set; }

    public List<Round> Rounds { get; set; } = new();
    public List<TournamentPlayer> TournamentPlayers { get; set; } = new();
}

/// <summary>
/// A player's entry in one tournament: score, colour and opponent history, and tiebreak values.
/// </summary>
public class TournamentPlayer
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public Tournament Tournament { get; set; } = null!;
    public int PlayerId { get; set; }
    public Player Player { get; set; } = null!;

    public int StartingRank { get; set; }
    /// <summary>
    /// Recalculate uses an opponent's RatingAtStart only when it is above 0. A null or 0 value
    /// leaves that game out of the average and performance ratings.
    /// </summary>
    public int? RatingAtStart { get; set; }
    public double Points { get; set; }
    public bool IsAbsent { get; set; }
    public bool IsWithdrawn { get; set; }
    public bool HasPaid { get; set; }
    public bool ReceivedBye { get; set; }
    public FloatStatus FloatStatus { get; set; }

    /// <summary>Colours of the games played, in round order: "W" or "B" per game.</summary>
    public string ColorHistory { get; set; } = string.Empty;

    /// <summary>Ids (TournamentPlayer) of the opponents met, comma-separated.</summary>
    public string OpponentHistory { get; set; } = string.Empty;

    /// <summary>Colour of the last game played ('W' or 'B'), or ' ' before the first game.</summary>
    public char LastColor => ColorHistory.Length > 0 ? ColorHistory[^1] : ' ';

    /// <summary>Games with white minus games with black.</summary>
    public int ColorBalance => ColorHistory.Count(c => c == 'W') - ColorHistory.Count(c => c == 'B');

    /// <summary>
    /// Splits on commas and drops empty entries, so "" gives no ids and "12,7" gives 12 and 7. The
    /// sequence is lazy, and int.Parse throws on a non-numeric entry when the sequence is
    /// enumerated.
    /// </summary>
    public IEnumerable<int> GetOpponentIds() =>
        OpponentHistory.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse);

    /// <summary>
    /// The first id goes in without a comma: "" plus 5 gives "5", then 9 gives "5,9". Ids are not
    /// checked for repeats, so meeting an opponent twice stores the id twice.
    /// </summary>
    public void AddOpponent(int opponentId) =>
        OpponentHistory = OpponentHistory.Length == 0 ? opponentId.ToString() : $"{OpponentHistory},{opponentId}";

    // Tiebreak values, set by the tiebreaker calculation
    public double BuchholzFull { get; set; }
    /// <summary>
    /// From the sorted Buchholz contributions, Cut1 drops the lowest, Cut2 the two lowest and
    /// Median the lowest and highest: contributions 2, 3, 4, 5 give 12, 9 and 7.
    /// </summary>
    public double BuchholzCut1 { get; set; }
    public double BuchholzCut2 { get; set; }
    public double MedianBuchholz { get; set; }
    public double ForeBuchholz { get; set; }
    public double DoubleBuchholz { get; set; }
    public double AverageOpponentBuchholz { get; set; }
    public double AverageOpponentForeBuchholz { get; set; }
    /// <summary>
    /// Sum of each round's Buchholz contribution times the player's score in that round.
    /// </summary>
    public double SonnebornBerger { get; set; }
    /// <summary>
    /// Running totals added up: results 1, 0, 1 give 1 + 1 + 2 = 4.
    /// </summary>
    public double Cumulative { get; set; }
    public double StandardPoints { get; set; }
    /// <summary>
    /// Points scored against opponents whose score reaches half the rounds plus an offset. After 7
    /// rounds the limit is 3.5, rising to 4.5 for L1 and falling to 2.5 for LM1.
    /// </summary>
    public double Koya { get; set; }
    public double KoyaL1 { get; set; }
    public double KoyaL2 { get; set; }
    public double KoyaLM1 { get; set; }
    public double KoyaLM2 { get; set; }
    /// <summary>
    /// Recalculate does not set these two; CalcDirectEncounter gives the score against a group of
    /// tied players.
    /// </summary>
    public double DirectEncounterScore { get; set; }
    public double DirectEncounterForfeitsScore { get; set; }
    public double AverageOpponentRating { get; set; }
    public double PerformanceRating { get; set; }
    public double PerfectPerformance { get; set; }
    public double AveragePerformanceOfOpponents { get; set; }
    public double AveragePerfectPerformanceOfOpponents { get; set; }
    public int Wins { get; set; }
    /// <summary>
    /// Wins counts only rounds with an opponent, while FideWins also counts a round scored 1 with
    /// no opponent.
    /// </summary>
    public int FideWins { get; set; }
    public int GamesWonOtb { get; set; }
    public int BlackGamesPlayed { get; set; }
    public int BlackGamesWon { get; set; }
    public int RoundsElectedToPlay { get; set; }
}

/// <summary>Float state of a player in Swiss pairing.</summary>
public enum FloatStatus
{
    /// <summary>
    /// None is the only member and the zero value, so every TournamentPlayer's FloatStatus is None.
    /// </summary>
    None
}
