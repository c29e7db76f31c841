using System;

namespace Pribeno.Core.Licensing;

/// <summary>
/// Thrown when code tries to use a feature the current license doesn't cover.
/// </summary>
public sealed class LicenseViolationException : Exception
{
    public LicenseViolationException(Feature feature, LicenseViolationReason reason)
        : base($"{feature}: {reason}")
    {
        Feature = feature;
        Reason = reason;
    }

    public Feature Feature { get; }
    public LicenseViolationReason Reason { get; }
}
