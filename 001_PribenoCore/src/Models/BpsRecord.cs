namespace Pribeno.Core.Models;

/// <summary>BPS-Wertungspunkte (Best Points System) eines Spielers in einer Runde.</summary>
public class BpsRecord
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public int RoundNumber { get; set; }
    public int PlayerId { get; set; }
    public double Points { get; set; }
}
