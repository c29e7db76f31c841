using Pribeno.Core.Models;

namespace Pribeno.Core.Engines;

/// <summary>
/// Bracket-Status für ein Knockout-Turnier.
/// </summary>
public class KnockoutBracket
{
    /// <summary>
    /// Set from the adjusted bracket size; only a power of two when the engine chose it.
    /// </summary>
    public int TotalSlots { get; set; } // Zweierpotenz
    public int CurrentRound { get; set; }
    public List<Pairing> Pairings { get; set; } = new();
}
