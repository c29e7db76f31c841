namespace Pribeno.Data;

/// <summary>Ausstehende Transferanforderung eines anderen Geräts.</summary>
public class PendingTransferRequest
{
    public int Id { get; set; }
    public string SourceNodeId { get; set; } = string.Empty;
}
