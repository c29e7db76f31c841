namespace Pribeno.Core.Models;

/// <summary>
/// A player's membership in a team within a team tournament.
/// </summary>
public class TeamMember
{
    public int Id { get; set; }
    public int TeamId { get; set; }
    public Team Team { get; set; } = null!;
    public int TournamentPlayerId { get; set; }
    public TournamentPlayer TournamentPlayer { get; set; } = null!;
    /// <summary>
    /// BoardOrder sets the member's place in the team lineup.
    /// </summary>
    public int BoardOrder { get; set; }
}
