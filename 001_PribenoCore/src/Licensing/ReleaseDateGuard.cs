using System;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Pribeno.Core.Licensing;

/// <summary>
/// Verifies Pribeno releasedate statements offline.
///
/// The statement is a JSON object with a "payload" (the release date as
/// yyyy-MM-dd) and a "signature" (Base64 Ed25519 signature over the UTF-8
/// bytes of "releasedate/" followed by the payload):
///
/// {
///   "payload": "2027-05-01",
///   "signature": "..."
/// }
/// </summary>
public static class ReleaseDateGuard
{
    /// <summary>
    /// Domain prefix: a signature made for another statement type over the same text does not
    /// verify here.
    /// </summary>
    private const string ReleaseTokenPrefix = "releasedate/";

    public static DateTime? VerifyReleaseDate(string? signedJson)
        => Verify(signedJson, "<release-public-key-hex>");

    /// <summary>
    /// Every failure, whether malformed JSON, bad Base64, a bad key or a bad signature, ends in
    /// null and never throws.
    /// </summary>
    internal static DateTime? Verify(string? signedJson, string publicKeyHex)
    {
        if (string.IsNullOrWhiteSpace(signedJson)) return null;

        try
        {
            using var doc = JsonDocument.Parse(signedJson);
            var root = doc.RootElement;
            var payload = root.TryGetProperty("payload", out var pe) ? pe.GetString() : null;
            var signature = root.TryGetProperty("signature", out var se) ? se.GetString() : null;
            if (string.IsNullOrWhiteSpace(payload) || string.IsNullOrWhiteSpace(signature)) return null;

            // The signature covers the exact payload text, so any reformatting of the date (such
            // as 2027-5-1) breaks verification.
            var bytes = Encoding.UTF8.GetBytes(ReleaseTokenPrefix + payload);
            var sig = Convert.FromBase64String(signature);
            var pub = new Ed25519PublicKeyParameters(Convert.FromHexString(publicKeyHex), 0);
            var verifier = new Ed25519Signer();
            verifier.Init(false, pub);
            verifier.BlockUpdate(bytes, 0, bytes.Length);
            if (!verifier.VerifySignature(sig)) return null;

            // The date is parsed only after the signature check, so an unsigned date is never
            // returned.
            return DateTime.TryParseExact(payload, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var date)
                ? date.Date
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a customer with the given maintenance cutoff may run a Pribeno
    /// build whose release date is <paramref name="releaseDate"/>.
    /// </summary>
    public static bool MayRunForLicense(DateTime? releaseDate, DateTime? maintenanceUntil)
    {
        // A missing or unverified release date allows running.
        if (releaseDate is not { } rd) return true;
        // No maintenance cutoff means unlimited.
        if (maintenanceUntil is not { } mu) return true;
        // Compared by day and inclusive: release 2027-05-01 with maintenance until 2027-05-01 may
        // run.
        return rd.Date <= mu.Date;
    }
}
