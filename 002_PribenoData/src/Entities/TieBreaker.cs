/*
 * Holds a data entity that has only an integer key.
 */
namespace Pribeno.Data;

/// <summary>Gespeicherte Feinwertung.</summary>
public class TieBreaker
{
    public int Id { get; set; }
}
