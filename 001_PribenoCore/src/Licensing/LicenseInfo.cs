namespace Pribeno.Core.Licensing;

/// <summary>
/// Effective licence state; <see cref="Free"/> is the state of an unlicensed install.
/// </summary>
public sealed class LicenseInfo
{
    public LicenseEdition Edition { get; init; }
    public string? LicenseeName { get; init; }
    public string? LicenseeEmail { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public DateTime? UpdatesUntil { get; init; }
    public bool MaintenanceExpired { get; init; }
    public string? MachineId { get; init; }
    public int MaxMachines { get; init; }
    public int ActiveMachines { get; init; }
    public IReadOnlySet<string> Entitlements { get; init; } = new HashSet<string>();

    public static LicenseInfo Free() => new() { Edition = LicenseEdition.Free };
}

/// <summary>Outcome of the last background revalidation.</summary>
public sealed record RevalidationStatus(
    DateTime CheckedAt,
    string? Code,
    bool LicenseFileRefreshed,
    bool MachineSwapped);
