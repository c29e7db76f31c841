/*
 * Entity for a saved NVDA profile that carries only its Id.
 */
namespace Pribeno.Data;

/// <summary>Gespeichertes NVDA-Profil.</summary>
public class NvdaProfileEntry
{
    public int Id { get; set; }
}
