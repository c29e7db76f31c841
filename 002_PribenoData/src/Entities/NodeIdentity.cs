namespace Pribeno.Data;

/// <summary>Lokaler Geräte-Fingerabdruck für die LAN-Synchronisation.</summary>
public class NodeIdentity
{
    public int Id { get; set; }
}
