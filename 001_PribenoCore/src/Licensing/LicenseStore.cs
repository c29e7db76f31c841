/*
 * Persists license state in a per-user application-data folder: the signed certificate as plain
 * text and the activation record as JSON, passed through DPAPI on Windows. Reads of the record go
 * through LoadActivation, which returns null on any failure, so callers treat a missing or
 * unreadable record as not activated.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pribeno.Core.Licensing;

/// <summary>
/// Serialized under the JSON names shown; LastSeen holds the latest time observed, which the
/// forward-only clock uses.
/// </summary>
internal sealed class ActivationMaterial
{
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("licenseId")] public string? LicenseId { get; set; }
    [JsonPropertyName("machineId")] public string? MachineId { get; set; }
    [JsonPropertyName("fingerprint")] public string? Fingerprint { get; set; }
    [JsonPropertyName("lastSeen")] public DateTime? LastSeen { get; set; }
}

internal static class LicenseStore
{
    private static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Paths.Directory);
    private static string LicenseFile => Path.Combine(Dir, Paths.Certificate);
    private static string ActivationFile => Path.Combine(Dir, Paths.Activation);

    private static void EnsureDir() => Directory.CreateDirectory(Dir);

    /// <summary>
    /// Only checks that the file exists; its content may still fail to load.
    /// </summary>
    public static bool HasActivation() => File.Exists(ActivationFile);

    public static string? LoadLicenseFile()
    {
        if (!File.Exists(LicenseFile)) return null;
        return File.ReadAllText(LicenseFile);
    }

    public static void StoreLicenseFile(string encoded)
    {
        EnsureDir();
        File.WriteAllText(LicenseFile, encoded);
    }

    /// <summary>
    /// Returns null for a missing file, a record that cannot be parsed, or any I/O error, so a
    /// corrupt record looks like no activation.
    /// </summary>
    public static ActivationMaterial? LoadActivation()
    {
        try
        {
            if (!File.Exists(ActivationFile)) return null;
            return JsonSerializer.Deserialize<ActivationMaterial>(Unprotect(File.ReadAllBytes(ActivationFile)));
        }
        catch { return null; }
    }

    public static void StoreActivation(ActivationMaterial m)
    {
        EnsureDir();
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(m));
        File.WriteAllBytes(ActivationFile, Protect(bytes));
    }

    /// <summary>
    /// Extra entropy shared by Protect and Unprotect; changing it makes existing protected records
    /// unreadable, and LoadActivation then returns null.
    /// </summary>
    private static readonly byte[] SecondaryEntropy = Encoding.UTF8.GetBytes(Paths.SecondaryEntropy);

    private static byte[] Protect(byte[] b)
    {
        if (OperatingSystem.IsWindows())
        {
            try { return ProtectedData.Protect(b, SecondaryEntropy, DataProtectionScope.CurrentUser); }
            catch { /* fall through to plaintext */ }
        }
        return b;
    }

    /// <summary>
    /// When unprotecting fails the raw bytes are parsed instead, so records written without DPAPI
    /// still load.
    /// </summary>
    private static byte[] Unprotect(byte[] b)
    {
        if (OperatingSystem.IsWindows())
        {
            try { return ProtectedData.Unprotect(b, SecondaryEntropy, DataProtectionScope.CurrentUser); }
            catch { /* legacy plaintext */ }
        }
        return b;
    }

    /// <summary>
    /// Moves LastSeen only forward; an equal or earlier time, or a missing record, changes nothing.
    /// </summary>
    public static void BumpLastSeen(DateTime now)
    {
        var m = LoadActivation();
        if (m == null) return;
        if (m.LastSeen is { } prev && now <= prev) return;
        m.LastSeen = now;
        StoreActivation(m);
    }

    /// <summary>
    /// Each delete is guarded separately, so failing to remove one file still attempts the other.
    /// </summary>
    public static void Clear()
    {
        try { if (File.Exists(LicenseFile)) File.Delete(LicenseFile); } catch { }
        try { if (File.Exists(ActivationFile)) File.Delete(ActivationFile); } catch { }
    }
}
