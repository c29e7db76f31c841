namespace Pribeno.Core.Models;

/// <summary>
/// A team or club entity in a team tournament (KO or Swiss).
/// </summary>
public class Team
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public Tournament Tournament { get; set; } = null!;

    public string Name { get; set; } = string.Empty;
    public string? Club { get; set; }
    public int StartingRank { get; set; }

    // Score fields
    public double MatchPoints { get; set; } = 0;
    public double BoardPoints { get; set; } = 0;   // sum of board points across rounds
    public double BerlinerPoints { get; set; } = 0;

    public bool IsEliminated { get; set; }
    /// <summary>
    /// This stays null while the team has not been eliminated.
    /// </summary>
    public int? EliminatedInRound { get; set; }

    /// <summary>Bracket slot index.</summary>
    public int? BracketPosition { get; set; }

    public List<TeamMember> Members { get; set; } = new();
}
