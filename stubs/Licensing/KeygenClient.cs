/*
 * STAND-IN for the licence-server client. The licence server cannot be had here, so this client
 * never reaches one: every validation, activation, checkout and renewal is refused. No key is
 * accepted and no licence file is ever handed out, so the program stays in the edition of an
 * unlicensed install.
 */
namespace Pribeno.Core.Licensing;

public sealed record KeygenValidation(bool Valid, string Code, string? LicenseId, int? MachineCount);
public sealed record KeygenMachineResult(bool Success, string Code, string? Detail, string? MachineId);
public sealed record KeygenCheckout(bool Success, string? Certificate, string? Detail);

public sealed record KeygenUpgrade(bool HasUpgrade, string? Version, string? ReleaseId, string? Notes);
public sealed record ArtifactInfo(string Url, string? Checksum, string? Signature);

public sealed class KeygenClient
{
    private const string Refused = "The licence server is not available.";

    public Task<KeygenValidation> ValidateKeyAsync(string licenseKey, string fingerprint)
        => Task.FromResult(new KeygenValidation(false, KeygenCodes.NotFound, null, null));

    public Task<KeygenMachineResult> ActivateMachineAsync(string licenseKey, string licenseId, string fingerprint)
        => Task.FromResult(new KeygenMachineResult(false, KeygenCodes.NotFound, Refused, null));

    public Task<KeygenCheckout> CheckoutLicenseFileAsync(string licenseKey, string? licenseId, int ttlSeconds)
        => Task.FromResult(new KeygenCheckout(false, null, Refused));

    public Task<bool> DeactivateMachineAsync(string licenseKey, string machineId) => Task.FromResult(false);

    public Task<KeygenUpgrade> CheckUpgradeAsync(string licenseKey, string currentVersion)
        => Task.FromResult(new KeygenUpgrade(false, null, null, null));

    public Task<ArtifactInfo?> GetInstallerArtifactAsync(string licenseKey, string? releaseId)
        => Task.FromResult<ArtifactInfo?>(null);

    public Task<bool> PingMachineAsync(string licenseKey, string machineId) => Task.FromResult(false);
}
