using System.Net.Http;
using System.Text.Json;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;

namespace Pribeno.Core.Services;

/// <summary>
/// Suche gegen die FIDE-Ratingliste über einen Web-Dienst (<see cref="BaseUrl"/>).
/// Gibt <see cref="Player"/> mit Rating, Titel, Verband, Geburtsjahr und FIDE-ID zurück.
/// </summary>
public class FideService
{
    /// <summary>
    /// Ob die FIDE-Suche ein betriebsbereites Ziel hat. Derzeit ausgeschaltet.
    /// </summary>
    public static bool Available => false;

    public static string BaseUrl { get; set; } =
        "https://fide.schachverband-mv.de/api";

    /// <summary>
    /// One shared static client is used by all instances; the 15-second timeout applies to every
    /// request.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
        DefaultRequestHeaders = { { "User-Agent", "Pribeno.Core/1.0" } }
    };

    /// <summary>
    /// Sucht nach Name (+ optional Vorname, Geburtsjahr, Verband). Bei angegebenem
    /// Vornamen werden nur Treffer behalten, deren Vorname damit beginnt.
    /// </summary>
    public async Task<List<Player>> SearchAsync(string name, string? firstName = null,
                                                int? birthYear = null, string? fed = null)
    {
        // Availability is checked before the licence gate, so a disabled service always reports
        // unavailability regardless of the licence.
        if (!Available)
            throw new InvalidOperationException("Die FIDE-Suche ist derzeit nicht verfügbar.");
        // Pro-Gate am Feature-Einstieg.
        LicenseService.Instance.RequireFeature(Feature.FideSearch);
        name = (name ?? string.Empty).Trim();
        firstName = firstName?.Trim();
        // The first name is both appended to q and sent as fname; the local prefix filter below
        // runs only when it is non-empty.
        var search = firstName is { Length: > 0 } ? $"{name} {firstName}" : name;

        var url = $"{BaseUrl}/search?q={Uri.EscapeDataString(search)}";
        if (!string.IsNullOrEmpty(firstName)) url += $"&fname={Uri.EscapeDataString(firstName)}";
        // Null, zero and negative years are left out of the query.
        if (birthYear is > 0) url += $"&birthy={birthYear}";
        if (!string.IsNullOrWhiteSpace(fed)) url += $"&fed={Uri.EscapeDataString(fed)}";
        url += "&model=player";

        var json = await _http.GetStringAsync(url);
        var players = ParsePlayers(json);

        if (!string.IsNullOrEmpty(firstName))
        {
            // Both sides pass through the same normalisation before the ordinal prefix test, so
            // "Max" keeps "Maximilian"; if normalisation leaves nothing, no filtering happens.
            var normFirst = PlayerSearchMerger.Norm(firstName);
            if (normFirst.Length > 0)
                players = players
                    .Where(p => PlayerSearchMerger.Norm(p.FirstName).StartsWith(normFirst, StringComparison.Ordinal))
                    .ToList();
        }

        return players;
    }

    /// <summary>FIDE-ID-Direktabruf; liefert den ersten Treffer oder null.</summary>
    public async Task<Player?> GetByFideIdAsync(string fideId)
    {
        if (!Available)
            throw new InvalidOperationException("Die FIDE-Suche ist derzeit nicht verfügbar.");
        // A null or whitespace-only ID returns null without any request.
        fideId = (fideId ?? string.Empty).Trim();
        if (fideId.Length == 0)
            return null;

        var url = BaseUrl + "/findplayer?id=" + Uri.EscapeDataString(fideId);
        var json = await _http.GetStringAsync(url);
        var players = ParsePlayers(json);
        // Only the first parsed player is returned; further matches are discarded.
        return players.Count > 0 ? players[0] : null;
    }

    /// <summary>
    /// Liest die Antwort des Dienstes: ein Array von Spielern, ein Objekt mit einem
    /// Spieler-Array oder ein einzelnes Spieler-Objekt.
    /// </summary>
    internal static List<Player> ParsePlayers(string json)
    {
        // A blank body yields an empty list instead of a JsonDocument parse error; malformed
        // non-blank JSON still throws.
        var players = new List<Player>();
        if (string.IsNullOrWhiteSpace(json))
            return players;

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        JsonElement items;
        if (root.ValueKind == JsonValueKind.Array)
            items = root;
        else if (root.ValueKind == JsonValueKind.Object
                 && root.TryGetProperty("players", out var list) && list.ValueKind == JsonValueKind.Array)
            items = list;
        else
        {
            // A root that is neither an array nor an object with a "players" array is read as one
            // player; scalars and unrecognisable objects give an empty list.
            if (root.ValueKind == JsonValueKind.Object && ParsePlayer(root) is { } single)
                players.Add(single);
            return players;
        }

        foreach (var item in items.EnumerateArray())
        {
            if (ParsePlayer(item) is { } player)
                players.Add(player);
        }
        return players;
    }

    private static Player? ParsePlayer(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return null;

        var fideId = Str("fideId");
        var lastName = Str("lastName") ?? string.Empty;
        var firstName = Str("firstName") ?? string.Empty;
        // Only when "lastName" is missing or blank is "name" split at the first comma, so
        // "Carlsen, Magnus" gives last name "Carlsen" and first name "Magnus"; without a comma the
        // whole string becomes the last name.
        if (lastName.Length == 0 && Str("name") is { } fullName)
        {
            // Format "Nachname, Vorname"
            var parts = fullName.Split(',', 2);
            lastName = parts[0].Trim();
            firstName = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        }
        // An entry needs either a last name or a FIDE ID; anything else is dropped rather than
        // returned as an empty player.
        if (lastName.Length == 0 && fideId == null)
            return null;

        return new Player
        {
            LastName = lastName,
            FirstName = firstName,
            FideId = fideId,
            FideRating = Int("rating") ?? Int("standardRating"),
            Title = Str("title"),
            FederationCode = Str("federation") ?? Str("country"),
            BirthYear = Int("birthYear") ?? Int("byear")
        };

        // Only JSON strings count; a numeric "fideId" is ignored, and blank strings become null so
        // the ?? fallbacks apply.
        string? Str(string key) =>
            element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? NullIfBlank(value.GetString())
                : null;

        int? Int(string key)
        {
            if (!element.TryGetProperty(key, out var value))
                return null;
            // Zero and negative values count as absent, so a 0 rating or birth year becomes null
            // and the fallback key is tried through ??.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
                return number > 0 ? number : null;
            // Numbers sent as strings, such as "2450", are accepted too; unparsable text yields
            // null.
            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed))
                return parsed > 0 ? parsed : null;
            return null;
        }
    }

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}

/// <summary>
/// Anwendung entscheidender Ergebnisse in der KO-Phase: ein zuvor hinterlegtes
/// Ergebnis wird zurückgenommen, bevor das neue verbucht wird, damit nichts doppelt
/// verrechnet wird.
/// </summary>
public static class KnockoutResultService
{
    /// <summary>
    /// Wendet ein entscheidendes Ergebnis auf die Partie an: nimmt ein vorhandenes
    /// älteres Ergebnis über <see cref="RevertResult"/> zurück, setzt das neue Ergebnis
    /// und verbucht die Punkte je Spieler.
    /// </summary>
    /// <exception cref="ArgumentException">Laufende Partie, Remis oder Freilos-Ergebnis.</exception>
    public static void ApplyDecisiveResult(Pairing pairing, GameResult result,
        Func<int, TournamentPlayer?> resolvePlayer)
    {
        // Remis ist in der KO-Phase kein gültiges Ergebnis.
        if (result is GameResult.Ongoing or GameResult.Draw
            || result.IsByeResult())
            throw new ArgumentException(
                $"Kein gültiges Ergebnis in der KO-Phase ([P2-58]: Remis verboten): {result}",
                nameof(result));

        RevertResult(pairing, resolvePlayer);
        pairing.Result = result;
        Award(pairing.WhitePlayerId, result.WhiteScore(), resolvePlayer);
        Award(pairing.BlackPlayerId, result.BlackScore(), resolvePlayer);
    }

    /// <summary>
    /// Nimmt ein vorhandenes Ergebnis zurück (zieht die verbuchten Punkte wieder ab)
    /// und setzt die Partie auf <see cref="GameResult.Ongoing"/>.
    /// </summary>
    public static void RevertResult(Pairing pairing,
        Func<int, TournamentPlayer?> resolvePlayer)
    {
        if (pairing.Result != GameResult.Ongoing)
        {
            Award(pairing.WhitePlayerId, -pairing.Result.WhiteScore(), resolvePlayer);
            Award(pairing.BlackPlayerId, -pairing.Result.BlackScore(), resolvePlayer);
        }
        pairing.Result = GameResult.Ongoing;
    }

    private static void Award(int? playerId, double delta, Func<int, TournamentPlayer?> resolvePlayer)
    {
        if (playerId is not { } id || delta == 0.0)
            return;
        if (resolvePlayer(id) is { } player)
            player.Points += delta;
    }
}
