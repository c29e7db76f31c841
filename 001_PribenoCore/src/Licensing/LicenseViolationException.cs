using System;

namespace Pribeno.Core.Licensing;

/// <summary>
/// Thrown when code tries to use a feature the current license doesn't cover.
/// </summary>
public sealed class LicenseViolationException : Exception
{
    /// <summary>
    /// Set only by code not shown here; this class declares no constructor.
    /// </summary>
    public Feature Feature { get; }
    public LicenseViolationReason Reason { get; }
}
