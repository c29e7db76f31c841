namespace Pribeno.Core.Engines;

/// <summary>
/// Signalisiert, dass die Paarungsengine keine gültige Paarung gefunden hat.
/// </summary>
public sealed class NoValidPairingException(string message)
    : InvalidOperationException(message);
