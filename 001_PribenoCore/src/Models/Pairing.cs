namespace Pribeno.Core.Models;

/// <summary>
/// Stable pairing between two players (or bye) for a given round.
/// </summary>
public class Pairing
{
    public int Id { get; set; }
    public int RoundId { get; set; }
    public Round Round { get; set; } = null!;
    public int BoardNumber { get; set; }

    // White/Black player references (nullable for bye pairings)
    public int? WhitePlayerId { get; set; }
    public TournamentPlayer? WhitePlayer { get; set; }
    public int? BlackPlayerId { get; set; }
    public TournamentPlayer? BlackPlayer { get; set; }

    /// <summary>
    /// Game result of this pairing.
    /// IsBye pairings have one null player and a Bye/HalfPointBye result.
    /// </summary>
    public GameResult Result { get; set; } = GameResult.Ongoing;

    /// <summary>
    /// Number of tie-breaks played for this pairing.
    /// </summary>
    public int TieBreakCount { get; set; } = 0;

    /// <summary>
    /// A pairing counts as a bye as soon as either side is empty, including one with both sides
    /// empty.
    /// </summary>
    public bool IsBye =>
        BlackPlayerId == null || WhitePlayerId == null;

    /// <summary>
    /// Returns the opponent for the given player (TournamentPlayer id).
    /// Returns null for bye pairings.
    /// </summary>
    public TournamentPlayer? GetOpponent(int tournamentPlayerId)
    {
        // If both ids are equal this returns the black player, since the white check runs first.
        if (WhitePlayerId == tournamentPlayerId) return BlackPlayer;
        if (BlackPlayerId == tournamentPlayerId) return WhitePlayer;
        // This returns null for ids that are not in this pairing as well as for byes.
        return null;
    }

    /// <summary>
    /// Score for the given player in this pairing (1, 0.5, or 0).
    /// </summary>
    public double GetScore(int tournamentPlayerId)
    {
        // The white seat is checked first, so a bye stored with the player on white scores through
        // WhiteScore.
        if (WhitePlayerId == tournamentPlayerId) return Result.WhiteScore();
        if (BlackPlayerId == tournamentPlayerId) return Result.BlackScore();
        // A player who is not part of this pairing scores 0 rather than an error.
        return 0;
    }
}
