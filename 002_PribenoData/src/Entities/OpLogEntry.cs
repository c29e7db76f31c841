/*
 * Holds a data entity made of an integer key and a goodwill transfer count.
 */
namespace Pribeno.Data;

/// <summary>Eintrag im OP-Log.</summary>
public class OpLogEntry
{
    public int Id { get; set; }
    public int GoodwillTransferCount { get; set; }
}
