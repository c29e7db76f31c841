namespace Pribeno.Core.Models;

/// <summary>
/// A round in a tournament.
/// </summary>
public class Round
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public Tournament Tournament { get; set; } = null!;
    public int RoundNumber { get; set; }           // 1-based
    public DateTime? Date { get; set; }

    /// <summary>A round is complete when all pairings have results.</summary>
    public bool IsComplete => Pairings.All(p => p.Result != GameResult.Ongoing);

    public List<Pairing> Pairings { get; set; } = new();
}
