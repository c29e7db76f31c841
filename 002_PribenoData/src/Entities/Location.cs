namespace Pribeno.Data;

/// <summary>Spielort, auswählbar für Turniere.</summary>
public class Location
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
