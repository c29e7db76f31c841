/*
 * Queries a remote rating list over HTTP for players and clubs and turns its JSON rows into Player
 * and ClubResult objects. Player and club searches send each spelling from SurnameTranspositions
 * as a name filter and merge the rows by a key. When nothing matches, they fall back to a broader
 * query or to a club directory cached on disk. Paged fetches, for the directory and for a club
 * roster, keep requesting until a page is empty or the reported total is reached. All requests
 * share one static HttpClient, and each public method runs the licensing feature check before any
 * request.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

using Pribeno.Core.Licensing;
using Pribeno.Core.Models;

namespace Pribeno.Core.Services;

/// <summary>
///     Access to DSB DWZ rating list.
///     Endpoint: https://schachde-apps.liga.nu/dsbwertungsportal/rs/dwz/dwzliste
///     The endpoint supports server‑side pagination (pgNr/pgGroesse).
/// </summary>
public class DwzService
{
    /// <summary>
    /// Every request URL is built from this value at call time, so changing it affects later calls
    /// of all four fetching methods.
    /// </summary>
    public static string DwzListUrl { get; set; } = "https://schachde-apps.liga.nu/dsbwertungsportal/rs/dwz/dwzliste";
    /// <summary>
    /// Page size for the directory and roster paging loops; the loop offsets advance by this
    /// amount.
    /// </summary>
    private const int PageSize = 500;

    // Networking and cache timings for the club directory.
    private const int ClubPageSize = 50;
    private const int PlayerPageSize = 300;
    /// <summary>
    /// Caps the number of clubs returned by the directory fallback in SearchClubsAsync.
    /// </summary>
    private const int ClubListTake = ClubPageSize;
    /// <summary>
    /// A timeout makes GetStringAsync throw, and only the disk-cache steps of GetDirectoryAsync
    /// catch anything, so network failures reach callers.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15), DefaultRequestHeaders = { { "Accept", "application/json" } } };
    /// <summary>
    /// Compared against the cache file's last write time, so the directory is refetched at most
    /// once per week unless the file is missing, empty or unreadable.
    /// </summary>
    private static readonly TimeSpan ClubDirectoryTtl = TimeSpan.FromDays(7);

    private static string DirectoryCacheFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pribeno", "dsb-clubs.json");

    /// <summary>
    ///     Player search by surname and optional first name. Every spelling variant of the
    ///     surname is queried and the rows are merged.
    /// </summary>
    public async Task<List<Player>> SearchAsync(string surname, string? firstName = null)
    {
        LicenseService.Instance.RequireFeature(Licensing.Feature.DsbSearch);
        surname = (surname ?? "").Trim();
        firstName = firstName?.Trim();
        // A null or whitespace-only surname returns an empty list without any request.
        if (surname.Length == 0) return new List<Player>();
        var results = await SearchByNameAsync(surname, firstName);

        // Nothing found with the first-name filter: search by surname alone and
        // match the first name locally on its folded form.
        if (results.Count == 0 && !string.IsNullOrEmpty(firstName))
        {
            var firstNameHint = PlayerSearchMerger.AsciiFold(firstName);
            var broader = await SearchByNameAsync(surname, null);
            // If folding leaves nothing, every surname-only row is kept unfiltered.
            if (firstNameHint.Length > 0)
                broader = broader.Where(row => PlayerSearchMerger.AsciiFold(row.FirstName).StartsWith(firstNameHint, StringComparison.Ordinal)).ToList();
            results = broader;
        }
        return results;
    }

    private static async Task<List<Player>> SearchByNameAsync(string surname, string? firstName)
    {
        // For "Müßig" this yields ["Muessig", "Müßig"], so two requests are sent; "Meier" yields
        // one.
        var queryNames = SurnameTranspositions(surname);
        var all = new List<Player>();
        // Case-insensitive keys collapse rows differing only in case, and the first occurrence
        // wins, so rows from the written-out spelling take precedence.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidateSurname in queryNames)
        {
            var url = new System.Text.StringBuilder(DwzListUrl).Append("/0?sNachname=")
                .Append(Uri.EscapeDataString(candidateSurname));
            // The first name is only sent in its written-out form, unlike the surname, which is
            // tried in both spellings.
            if (!string.IsNullOrEmpty(firstName))
                url.Append("&sVorname=").Append(Uri.EscapeDataString(NormalizeForDsb(firstName)));
            // Only one page of up to 300 rows is requested per spelling; further rows are not
            // fetched.
            url.Append("&pgGroesse=").Append(PlayerPageSize);

            foreach (var p in ParsePlayers(await Http.GetStringAsync(url.ToString())))
            {
                // Rows without a DWZ id are told apart by name and birth year.
                var key = p.DwzId ?? $"{p.LastName}|{p.FirstName}|{p.BirthYear}";
                if (seen.Add(key))
                    all.Add(p);
            }
        }
        return all;
    }

    /// <summary>The surname with umlauts and ß written out, followed by the original spelling
    ///     when the two differ.</summary>
    internal static IReadOnlyList<string> SurnameTranspositions(string surname)
    {
        var variant = NormalizeForDsb(surname);
        // Ordinal comparison means a second query is produced only when at least one character was
        // actually replaced.
        return string.Equals(variant, surname, StringComparison.Ordinal)
            ? new[] { surname }
            : new[] { variant, surname };
    }

    /// <summary>Writes umlauts and ß out as ASCII letter pairs.</summary>
    internal static string NormalizeForDsb(string surname)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(surname)) return surname;

        var sb = new System.Text.StringBuilder(surname.Length + 4);
        foreach (var c in surname)
        {
            // Each mapped character becomes two, so "Äußere" becomes "Aeussere"; other accented
            // letters such as 'é' are copied unchanged.
            switch (c)
            {
                case 'ä':
                    sb.Append("ae");
                    break;
                case 'ö':
                    sb.Append("oe");
                    break;
                case 'ü':
                    sb.Append("ue");
                    break;
                case 'Ä':
                    sb.Append("Ae");
                    break;
                case 'Ö':
                    sb.Append("Oe");
                    break;
                case 'Ü':
                    sb.Append("Ue");
                    break;
                case 'ß':
                    sb.Append("ss");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }

        var folded = sb.ToString();
        return folded;
    }

    internal static List<Player> ParsePlayers(string json)
    {
        var results = new List<Player>();
        // Malformed JSON makes Parse throw; valid JSON without an "element" array yields an empty
        // list.
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("element", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var row in arr.EnumerateArray())
            {
                var p = ParsePlayer(row);
                if (p != null) results.Add(p);
            }
        return results;
    }

    internal static Player? ParsePlayer(JsonElement row)
    {
        var last = GetString(row, "Nachname");
        // Rows without a surname are dropped, so callers never see a nameless player.
        if (string.IsNullOrWhiteSpace(last)) return null;
        var player = new Player
        {
            LastName = last,
            FirstName = GetString(row, "Vorname") ?? string.Empty,
            DwzId = GetString(row, "PMember"),
            BirthYear = GetInt(row, "TBirthday"),
            Gender = GetString(row, "Geschlecht") switch { "m" => "m", "w" => "w", _ => null },
        };
        // A missing or zero rating leaves DwzRating unset rather than storing 0.
        var dwz = GetInt(row, "DWZ");
        if (dwz > 0) player.DwzRating = dwz;
        var dwzIndex = GetInt(row, "DWZIndex");
        if (dwzIndex > 0) player.DwzIndex = dwzIndex;
        // The id is read as a 64-bit number and stored as text only when positive.
        if (row.TryGetProperty("FIDEId", out var fideEl) && fideEl.ValueKind == JsonValueKind.Number &&
            fideEl.TryGetInt64(out var fide) && fide > 0) player.FideId = fide.ToString();
        if (row.TryGetProperty("Member", out var memberEl) && memberEl.ValueKind == JsonValueKind.Array)
        {
            // The first membership is the default, but the first one whose value is exactly "000"
            // replaces it and ends the scan.
            JsonElement? chosen = null;
            foreach (var member in memberEl.EnumerateArray())
            {
                chosen ??= member;
                if (string.Equals(GetString(member, "ZPSJugendlast"), "000", StringComparison.OrdinalIgnoreCase))
                { chosen = member; break; }
            }
            if (chosen is { } m)
            {
                player.Club = GetString(m, "NameVerein");
                player.Vkz = GetString(m, "ZPSJugendlast");
                player.MemberNo = GetString(m, "PassNr");
            }
        }
        return player;
    }
    
    /// <summary>Clubs matching the query by name or, for a five-character query, by club code.
    ///     Without a hit the club directory, cached once per week, is searched instead.</summary>
    public async Task<List<ClubResult>> SearchClubsAsync(string query)
    {
        LicenseService.Instance.RequireFeature(Licensing.Feature.DsbSearch);
        query = (query ?? "").Trim();
        if (query.Length == 0) return new List<ClubResult>();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var matches = new List<ClubResult>();
        foreach (var hint in SurnameTranspositions(query))
        {
            // The club query is sent as a surname filter, and the club fields of the returned
            // player rows are deduplicated by code.
            var url = DwzListUrl + "/0?sNachname=" + Uri.EscapeDataString(hint) + "&pgGroesse=" + ClubPageSize;
            foreach (var row in ParseClubResults(await Http.GetStringAsync(url)))
                if (seen.Add(row.Zps))
                    matches.Add(row);
        }
        // A five-character alphanumeric query such as "A1234" is additionally tried as a club
        // code.
        if (query.Length == 5 && query.All(char.IsLetterOrDigit))
        {
            var url = DwzListUrl + "/0?sZpsVerein=" + Uri.EscapeDataString(query);
            foreach (var row in ParseClubResults(await Http.GetStringAsync(url)))
                if (seen.Add(row.Zps))
                    matches.Add(row);
        }
        if (matches.Count > 0) return matches;
        // No direct hit: search the cached directory by the folded club name.
        var directory = await GetDirectoryAsync();
        var needle = PlayerSearchMerger.AsciiFold(query);
        // If folding leaves nothing, the empty list is returned without filtering the directory.
        if (needle.Length == 0) return matches;
        // Substring matches on the folded name, sorted case-insensitively and capped at
        // ClubListTake.
        return directory.Where(c => PlayerSearchMerger.AsciiFold(c.Name).Contains(needle, StringComparison.Ordinal))
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Take(ClubListTake).ToList();
    }

    internal static List<ClubResult> ParseClubResults(string json)
    {
        var results = new List<ClubResult>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("element", out var arr) || arr.ValueKind != JsonValueKind.Array) return results;
        foreach (var row in arr.EnumerateArray())
        {
            var zps = GetString(row, "ZPSJugendlast");
            var name = GetString(row, "NameVerein");
            if (!string.IsNullOrWhiteSpace(zps) && !string.IsNullOrWhiteSpace(name))
                results.Add(new ClubResult(zps.ToUpperInvariant(), name));
        }
        return results;
    }

    /// <summary>Total number of rows the server reports for the query, not the current page size.</summary>
    internal static int ParseTotalCount(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // A missing "data" object or count gives 0, which makes the paging loops stop after their
        // first page.
        return doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object ?
            (GetInt(data, "anzDS") ?? 0) : 0;
    }

    private static async Task<List<ClubResult>> GetDirectoryAsync()
    {
        try
        {
            // Read or parse errors are swallowed here, so a damaged cache file simply triggers a
            // fresh download.
            if (File.Exists(DirectoryCacheFile) && DateTime.UtcNow - File.GetLastWriteTimeUtc(DirectoryCacheFile) < ClubDirectoryTtl)
            {
                var cached = ParseDirectory(File.ReadAllText(DirectoryCacheFile));
                if (cached.Count > 0) return cached;
            }
        }
        catch { }

        var all = new List<ClubResult>();
        // With a total of 1200, requests go out at 0, 500 and 1000; at 1000, 1500 ≥ 1200 ends the
        // loop.
        for (int offset = 0; ; offset += PageSize)
        {
            var url = DwzListUrl + "/0?pgGroesse=" + PageSize + "&pgNr=" + offset;
            var body = await Http.GetStringAsync(url);
            var page = ParseClubResults(body);
            var total = ParseTotalCount(body);
            all.AddRange(page);
            if (page.Count == 0 || offset + PageSize >= total) break;
        }
        // A failed write is ignored; the downloaded list is still returned and the next call
        // fetches again.
        try { Directory.CreateDirectory(Path.GetDirectoryName(DirectoryCacheFile)!); File.WriteAllText(DirectoryCacheFile, SerializeDirectory(all)); }
        catch { }
        return all;
    }

    internal static string SerializeDirectory(List<ClubResult> clubs)
    {
        using var stream = new MemoryStream();
        // The inner using block disposes the writer and flushes its output before the stream is
        // read.
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartArray();
            foreach (var c in clubs)
            {
                w.WriteStartObject();
                w.WriteString("Zps", c.Zps);
                w.WriteString("Name", c.Name);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Reads only the array format written by SerializeDirectory; a non-array root yields an empty
    /// list.
    /// </summary>
    internal static List<ClubResult> ParseDirectory(string json)
    {
        var list = new List<ClubResult>();
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (var row in doc.RootElement.EnumerateArray())
        {
            var zps = GetString(row, "Zps");
            var name = GetString(row, "Name");
            if (!string.IsNullOrWhiteSpace(zps) && !string.IsNullOrWhiteSpace(name))
                list.Add(new ClubResult(zps, name));
        }
        return list;
    }

    /// <summary>
    /// Blank turns whitespace-only strings into null, so every caller treats them as missing.
    /// </summary>
    private static string? GetString(JsonElement el, string name) => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? Blank(p.GetString()) : null;
    /// <summary>
    /// Values that are not numbers or do not fit in an int yield null.
    /// </summary>
    private static int? GetInt(JsonElement el, string name) => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var value) ? value : null;
    private static string? Blank(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) return value;
        return null;
    }

    /// <summary>
    ///     Club member roster (club detail card), fetched page by page by the club's code.
    ///     Every row is stamped with the queried club; sorted by DWZ, then by name.
    /// </summary>
    public async Task<List<Player>> GetClubMembersAsync(string zps, string clubName)
    {
        LicenseService.Instance.RequireFeature(Licensing.Feature.DsbSearch);
        var all = new List<Player>();
        for (int offset = 0; ; offset += PageSize)
        {
            var url = DwzListUrl + "/0?sVereinNr=" + Uri.EscapeDataString(zps)
                + "&pgGroesse=" + PageSize + "&pgNr=" + offset;
            var body = await Http.GetStringAsync(url);
            var page = ParsePlayers(body);
            var total = ParseTotalCount(body);
            foreach (var p in page)
            {
                // Overwrites the club fields parsed from the membership entries with the queried
                // club.
                p.Club = clubName;
                p.Vkz = zps;
                all.Add(p);
            }
            if (page.Count == 0 || offset + PageSize >= total) break;
        }
        // Unrated players sort as 0 and land after every rated player, then by surname and first
        // name.
        return all.OrderByDescending(p => p.DwzRating ?? 0)
            .ThenBy(p => p.LastName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.FirstName, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
