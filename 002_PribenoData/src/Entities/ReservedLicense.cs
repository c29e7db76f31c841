namespace Pribeno.Data;

/// <summary>Reservierte, noch nicht verbrauchte Lizenz.</summary>
public class ReservedLicense
{
    public int Id { get; set; }
}
