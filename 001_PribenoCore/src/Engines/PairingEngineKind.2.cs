/*
 * Names the kinds of pairing engine: none, a certified engine, or a fallback.
 */
namespace Pribeno.Core.Engines;

public enum PairingEngineKind
{
    None,
    Certified,
    Fallback
}
