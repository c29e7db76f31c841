namespace Pribeno.Data;

/// <summary>Eintrag im Ereignis-Log eines Turniers.</summary>
public class TournamentEvent
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
}
