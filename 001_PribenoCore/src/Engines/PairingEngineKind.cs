namespace Pribeno.Core.Engines;

/// <summary>
/// Welche Paarungs-Engine eine Runde erzeugt hat.
/// </summary>
public enum PairingEngineKind
{
    /// <summary>Unbekannt / nicht aufgezeichnet.</summary>
    None = 0,

    /// <summary>FIDE-Reference-Engine.</summary>
    Certified = 1,

    /// <summary>Native Ersatz-Engine.</summary>
    Fallback = 2,
}
