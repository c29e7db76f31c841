namespace Pribeno.Data;

/// <summary>Von einem anderen Gerät übernommenes Turnier.</summary>
public class AdoptedTournament
{
    public int Id { get; set; }
}
