using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Pribeno.Core.Licensing;

namespace Pribeno.WPF.Services;

public static class UpdateChecker
{
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Address of the update description: JSON with version, downloadUrl and releaseNotes.</summary>
    public static string UpdateInfoUrl { get; set; } = "https://www.tournament-app.example/update.json";

    /// <summary>The update description, or null when the server cannot be reached or answers no JSON.</summary>
    public static async Task<UpdateInfo?> FetchUpdateInfoAsync(CancellationToken ct = default)
    {
        try
        {
            return await System.Net.Http.Json.HttpClientJsonExtensions.GetFromJsonAsync<UpdateInfo>(
                _http, UpdateInfoUrl, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web), ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>True when <paramref name="remote"/> is a later version than <paramref name="current"/>.</summary>
    public static bool IsNewer(string remote, string current)
        => Version.TryParse(remote, out var r) && Version.TryParse(current, out var c) && r > c;

    /// <summary>Starts the downloaded installer.</summary>
    public static void LaunchInstaller(string installerPath)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath) { UseShellExecute = true });

    /// <summary>
    /// Lädt das Installationsprogramm herunter und speichert es im Temp-Ordner.
    /// Falls <paramref name="licenseKey"/> angegeben ist, wird er als "Authorization: License {key}"
    /// Header gesendet (für authentifizierte Downloads vom Lizenzserver).
    /// </summary>
    public static async Task<string> DownloadInstallerAsync(string url,
        IProgress<int> progress, CancellationToken ct = default,
        string? licenseKey = null)
    {
        var fileName = Path.GetFileName(new Uri(url).AbsolutePath);
        if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            fileName = "PribenoSetup.exe";

        var destPath = Path.Combine(Path.GetTempPath(), fileName);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(licenseKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("License", licenseKey);

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength;
        await using var srcStream = await response.Content.ReadAsStreamAsync(ct);
        await using var destStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 81920, useAsync: true);

        var buffer = new byte[81920];
        long bytesRead = 0;
        int lastReported = -1;

        int read;
        while ((read = await srcStream.ReadAsync(buffer, ct)) > 0)
        {
            await destStream.WriteAsync(buffer.AsMemory(0, read), ct);
            bytesRead += read;
            if (totalBytes is > 0)
            {
                int pct = (int)(bytesRead * 100 / totalBytes.Value);
                if (pct != lastReported)
                {
                    progress.Report(pct);
                    lastReported = pct;
                }
            }
        }

        progress.Report(100);
        return destPath;
    }

    /// <summary>
    /// Verifiziert einen Hex-kodierten SHA256 gegen den berechneten Hash der Datei.
    /// Gibt <c>true</c> bei Übereinstimmung zurück.
    /// </summary>
    public static async Task<bool> VerifySha256Async(string filePath, string expectedHex,
        CancellationToken ct = default)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 81920, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, ct);
        var actual = Convert.ToHexString(hash);
        return string.Equals(actual, expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Verifiziert eine Update-Datei gegen die im Artefakt-Manifest enthaltenen
    /// Verifikationsgruende. Unterstuetzt:
    /// - SHA256 (Hex oder Base64-kodiert)
    /// - SHA512 (Hex oder Base64-kodiert)  — falls im Manifest angegeben
    /// - Ed25519-Signatur (Base64-kodiert, ueber Root-Public-Key)
    ///
    /// Gibt <c>true</c> zurueck wenn mindestens ein angegebener Grund erfuellt ist.
    /// </summary>
    public static async Task<bool> VerifyArtifactAsync(string filePath,
        ArtifactInfo artifact, CancellationToken ct = default)
    {
        bool ok = false;

        if (!string.IsNullOrWhiteSpace(artifact.Checksum))
            ok = await VerifyChecksumAsync(filePath, artifact.Checksum, ct);

        if (!ok && !string.IsNullOrWhiteSpace(artifact.Signature))
            ok = await VerifyEd25519Async(filePath, artifact.Signature, ct);

        return ok;
    }

    private static async Task<bool> VerifyChecksumAsync(string filePath,
        string expected, CancellationToken ct)
    {
        // Unterstuetzt sowohl SHA256 (64 Hex-Zeichen / Base64 ~44 Zeichen)
     // als auch SHA512 (128 Hex / ~88 Base64).

        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
            FileShare.Read, 81920, useAsync: true);

        var fileBytes = await File.ReadAllBytesAsync(filePath, ct);
        var sha256 = System.Security.Cryptography.SHA256.HashData(fileBytes);
        var sha512 = System.Security.Cryptography.SHA512.HashData(fileBytes);

        var max = expected.Trim();

        if (MatchesHash(sha256, max)) return true;
        if (MatchesHash(sha512, max)) return true;

        return false;

        static bool MatchesHash(byte[] hash, string expectedValue)
        {
            // Hex
            if (string.Equals(Convert.ToHexString(hash), expectedValue, StringComparison.OrdinalIgnoreCase))
                return true;

            // Base64
            try
            {
                if (string.Equals(Convert.ToBase64String(hash), expectedValue, StringComparison.Ordinal))
                    return true;
            }
            catch { /* kein Base64 */ }

            return false;
        }
    }

    /// <summary>
    /// Ed25519-Signaturpruefung mit BouncyCastle's Ed25519Signer und dem
    /// hex-kodierten Root-Public-Key.
    /// Die Manifest-Signatur bezieht sich auf den rohen Datei-Inhalt — kein Pre-Hash.
    /// </summary>
    private static async Task<bool> VerifyEd25519Async(string filePath,
        string base64Signature, CancellationToken ct)
    {
        try
        {
            var fileBytes = await File.ReadAllBytesAsync(filePath, ct);
            var sigBytes = Convert.FromBase64String(base64Signature.Trim());

            var pub = new Ed25519PublicKeyParameters(Org.BouncyCastle.Utilities.Encoders.Hex.Decode(RootPublicKeyHexLocal), 0);

            var signer = new Ed25519Signer();
            signer.Init(forSigning: false, pub);
            signer.BlockUpdate(fileBytes, 0, fileBytes.Length);

            return signer.VerifySignature(sigBytes);
        }
        catch
        {
            return false;
        }
    }

    // Root-Public-Key (Ed25519, hex-kodiert) fuer die Signaturpruefung.
    private const string RootPublicKeyHexLocal =
        "8c575d58ee26e97989e08699509f409133c65df363cab23e82cdbf04e84b5b6d";
}
