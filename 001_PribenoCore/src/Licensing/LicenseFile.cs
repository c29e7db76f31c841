using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Pribeno.Core.Licensing;

/// <summary>Contents of a verified licence file.</summary>
public sealed class LicenseFileData
{
    public string? Name { get; init; }
    public string? Email { get; init; }
    public DateTime? Issued { get; init; }
    /// <summary>End of the maintenance / online-service period.</summary>
    public DateTime? Expiry { get; init; }
    /// <summary>End of the licence file's own validity.</summary>
    public DateTime? FileExpiry { get; init; }
    public int MaxMachines { get; init; }
    public IReadOnlySet<string> Entitlements { get; init; } = new HashSet<string>();
    public IReadOnlyList<string> MachineFingerprints { get; init; } = [];
}

/// <summary>Licence-server settings.</summary>
public static class KeygenConfig
{
    /// <summary>The licence-server client of this build is always present.</summary>
    public static bool IsConfigured => true;

    /// <summary>Ed25519 key that licence files are verified against.</summary>
    internal const string PublicKeyHex = "<license-public-key-hex>";
}

/// <summary>
/// Signed licence file: a JSON object with "payload" (the licence data as JSON) and "signature"
/// (Base64 Ed25519 signature over the UTF-8 bytes of the payload).
/// </summary>
internal static class LicenseFile
{
    /// <summary>Returns the licence data, or null with <paramref name="error"/> set when the
    /// file is malformed or its signature does not verify.</summary>
    public static LicenseFileData? VerifyAndParse(string content, out string? error)
    {
        error = "Invalid license file.";
        try
        {
            using var doc = JsonDocument.Parse(content);
            var payload = doc.RootElement.GetProperty("payload").GetString() ?? "";
            var signature = Convert.FromBase64String(doc.RootElement.GetProperty("signature").GetString() ?? "");
            var bytes = Encoding.UTF8.GetBytes(payload);
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromHexString(KeygenConfig.PublicKeyHex), 0));
            verifier.BlockUpdate(bytes, 0, bytes.Length);
            if (!verifier.VerifySignature(signature)) return null;
            var data = JsonSerializer.Deserialize<LicenseFileData>(payload, JsonSerializerOptions.Web);
            if (data != null) error = null;
            return data;
        }
        catch
        {
            return null;
        }
    }
}
