/*
 * Downloads an installer into the temp folder through one shared HttpClient and checks the file's
 * integrity. DownloadInstallerAsync streams the response to disk and reports whole-number
 * percentage progress. VerifyArtifactAsync then accepts the file if its SHA-256 or SHA-512 hash
 * matches the artifact checksum, or if the Ed25519 signature verifies against a public key
 * embedded in the code. VerifySha256Async is a separate comparison that uses SHA-256 only.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Pribeno.Core.Licensing;

namespace Pribeno.WPF.Services;

/// <summary>
/// Lädt das Installer-Paket herunter und prüft dessen Integrität über eine Prüfsumme
/// (SHA-256/SHA-512) oder eine Ed25519-Signatur.
/// </summary>
public static class UpdateChecker
{
    // Ein einzelner HttpClient für alle Download-Vorgänge — nie pro Aufruf neu anlegen
    // (Ports griffen sonst aus).
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Lädt eine Datei von einer HTTPS-URL in den AppData-Temp-Ordner.
    /// Wirft HttpRequestException bei Netzwerkfehlern.
    /// </summary>
    public static async Task<string> DownloadInstallerAsync(
        string url,
        IProgress<int> progress,
        CancellationToken ct = default,
        string? licenseKey = null)
    {
        // The name comes from the URL path only, so a query string is ignored; an empty name or
        // one not ending in .exe becomes PribenoSetup.exe, so a path ending in Setup.zip is saved
        // as PribenoSetup.exe.
        string fileName = Path.GetFileName(new Uri(url).AbsolutePath);
        if (string.IsNullOrWhiteSpace(fileName) ||
            !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            fileName = "PribenoSetup.exe";

        // FileMode.Create below overwrites an existing file with the same name in the temp folder.
        string destPath = Path.Combine(Path.GetTempPath(), fileName);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The Authorization header has the form "License <key>" and is sent only when a key is
        // given.
        if (!string.IsNullOrEmpty(licenseKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("License", licenseKey);

        using HttpResponseMessage response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct);
        // ResponseHeadersRead lets the body stream instead of being buffered; a non-success status
        // throws HttpRequestException here, before the destination file is created.
        response.EnsureSuccessStatusCode();

        // ContentLength is null when the server sends no length; then no intermediate progress is
        // reported, only the final 100.
        long? totalBytes = response.Content.Headers.ContentLength;
        await using Stream src = await response.Content.ReadAsStreamAsync(ct);
        await using var dest = new FileStream(destPath, FileMode.Create, FileAccess.Write,
                                              FileShare.None, 81920, useAsync: true);

        byte[] buffer   = new byte[81920];
        long  bytesRead = 0;
        int   read;
        // Starting at -1 makes the first computed percentage, even 0, get reported, and after that
        // only changes are reported.
        int   lastReported = -1;

        while ((read = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dest.WriteAsync(buffer.AsMemory(0, read), ct);
            bytesRead += read;

            if (totalBytes is > 0)
            {
                // The multiplication by 100 happens in long before the division; 500000 of 1000000
                // bytes gives 50.
                int pct = (int)(bytesRead * 100 / totalBytes.Value);
                if (pct != lastReported)
                {
                    progress.Report(pct);
                    lastReported = pct;
                }
            }
        }

        // 100 is reported after the stream ends, including when the length was unknown.
        progress.Report(100);
        return destPath;
    }

    /// <summary>Vergleicht den SHA256-Hash einer Datei mit einem erwarteten Hex-String (Groß-/Kleinschreibung egal).</summary>
    public static async Task<bool> VerifySha256Async(string filePath, string expectedHex, CancellationToken ct = default)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                                                FileShare.Read, 81920, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(stream, ct);
        string actual = Convert.ToHexString(hash);
        // Convert.ToHexString produces uppercase text, so the comparison ignores case and the
        // expected value is trimmed first.
        return string.Equals(actual, expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prüft die Artefakt-Integrität: zuerst gegen die Prüfsumme (SHA-256 oder SHA-512),
    /// danach gegen die Ed25519-Signatur, sofern vorhanden.
    /// </summary>
    public static async Task<bool> VerifyArtifactAsync(string filePath,
        ArtifactInfo artifact, CancellationToken ct = default)
    {
        // The checksum is tried first; if it is present but does not match, the signature is still
        // tried. The method returns false only when both are blank or both fail.
        if (!string.IsNullOrWhiteSpace(artifact.Checksum) &&
            await VerifyChecksumAsync(filePath, artifact.Checksum, ct)) return true;
        if (!string.IsNullOrWhiteSpace(artifact.Signature) &&
            await VerifyEd25519Async(filePath, artifact.Signature, ct)) return true;
        return false;
    }

    /// <summary>Einzelvergleich: SHA-256 oder SHA-512 (Hex oder Base64).</summary>
    private static async Task<bool> VerifyChecksumAsync(
        string filePath, string expected, CancellationToken ct)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                                                FileShare.Read, 81920, useAsync: true);
        // The whole file is read into memory and hashed with both algorithms, so the expected
        // string may be either a SHA-256 or a SHA-512 value.
        byte[] data = await File.ReadAllBytesAsync(filePath, ct);
        byte[] sha256 = SHA256.HashData(data);
        byte[] sha512 = SHA512.HashData(data);
        string exp = expected.Trim();
        return MatchesHash(sha256, exp) || MatchesHash(sha512, exp);
    }

    /// <summary>
    /// Hex is compared without regard to case and Base64 is compared exactly; a 64-character hex
    /// string matches SHA-256 and a 128-character one matches SHA-512.
    /// </summary>
    internal static bool MatchesHash(byte[] hash, string expected)
    {
        if (string.Equals(Convert.ToHexString(hash), expected, StringComparison.OrdinalIgnoreCase))
            return true;
        try { return string.Equals(Convert.ToBase64String(hash), expected, StringComparison.Ordinal); }
        catch { return false; }
    }

    private static async Task<bool> VerifyEd25519Async(string filePath,
        string base64Signature, CancellationToken ct)
    {
        // Any exception, such as invalid Base64, a read error or cancellation, results in false.
        try
        {
            byte[] data = await File.ReadAllBytesAsync(filePath, ct);
            byte[] signature = Convert.FromBase64String(base64Signature.Trim());
            // The public key is a fixed hex constant read from offset 0 of the decoded bytes.
            var pub = new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(
                Convert.FromHexString("8c575d58ee26e97989e08699509f409133c65df363cab23e82cdbf04e84b5b6d"), 0);
            var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            // Init with false puts the signer into verification mode.
            verifier.Init(false, pub);
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }
        catch { return false; }
    }
}
