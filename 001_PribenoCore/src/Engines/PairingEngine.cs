/*
 * Defines the exceptions for a pairing run that yields no valid pairing or fails. Both derive from
 * InvalidOperationException, so a handler for that type also catches them.
 */
namespace Pribeno.Core.Engines;

/// <summary>
/// Raised when the pairing engine returns no valid pairing.
/// </summary>
public sealed class NoValidPairingException : InvalidOperationException
{
    public NoValidPairingException(string message) : base(message) { }
}

/// <summary>
/// Raised when the pairing engine fails.
/// </summary>
public sealed class PairingEngineFailedException : InvalidOperationException
{
    public PairingEngineFailedException(string message) : base(message) { }
    /// <summary>
    /// This overload keeps the underlying failure as InnerException.
    /// </summary>
    public PairingEngineFailedException(string message, Exception inner) : base(message, inner) { }
}
