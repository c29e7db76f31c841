/*
 * Chooses the round order for round robins; Berger is first, so it is the default 0.
 */
namespace Pribeno.Core.Models;

/// <summary>
/// Rundenfolge bei Rundenturnieren.
/// </summary>
public enum RrPairingSystem
{
    /// <summary>Klassische Berger-Tabelle.</summary>
    Berger,

    SlideForward,

    SlideBackward
}
