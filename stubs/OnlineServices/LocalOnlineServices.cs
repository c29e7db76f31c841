// Stand-in, not the real services: a small local HTTP server that answers the requests
// DwzService (DSB DWZ list, .../dwz/dwzliste/0) and UpdateChecker (update.json) make, from the
// JSON files in a data folder. The program is pointed at it by AppSettings.DwzListUrl and
// AppSettings.UpdateInfoUrl (or DwzService.DwzListUrl / UpdateChecker.UpdateInfoUrl).
using System.Text.Json.Nodes;

namespace Pribeno.Stubs.OnlineServices;

public static class LocalOnlineServices
{
    /// <summary>Starts the server on <paramref name="url"/> (port 0 picks a free port) and returns it.</summary>
    public static async Task<WebApplication> StartAsync(string url, string dataDir)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        app.MapGet("/dwz/dwzliste/0", (HttpRequest req) =>
        {
            var rows = ReadArray(Path.Combine(dataDir, "dwz-players.json"))
                .Where(row => Matches(row, req.Query)).ToList();
            int.TryParse(req.Query["pgNr"], out var offset);
            var size = int.TryParse(req.Query["pgGroesse"], out var s) && s > 0 ? s : rows.Count;
            var page = new JsonArray(rows.Skip(offset).Take(size).Select(r => r.DeepClone()).ToArray());
            return Results.Text(new JsonObject { ["data"] = new JsonObject { ["anzDS"] = rows.Count }, ["element"] = page }
                .ToJsonString(), "application/json");
        });

        app.MapGet("/update.json", () =>
        {
            var file = Path.Combine(dataDir, "update.json");
            return File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json") : Results.NotFound();
        });

        await app.StartAsync();
        return app;
    }

    /// <summary>sNachname and sVorname match the start of the name, ignoring case; sZpsVerein and
    ///     sVereinNr match a membership's club code.</summary>
    private static bool Matches(JsonNode row, IQueryCollection query)
    {
        static bool StartsWith(JsonNode? value, string? prefix) =>
            string.IsNullOrEmpty(prefix) || (value?.GetValue<string>() ?? "").StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        var club = query["sZpsVerein"].FirstOrDefault() ?? query["sVereinNr"].FirstOrDefault();
        return StartsWith(row["Nachname"], query["sNachname"]) && StartsWith(row["Vorname"], query["sVorname"])
            && (string.IsNullOrEmpty(club) || (row["Member"]?.AsArray() ?? new JsonArray())
                .Any(m => string.Equals(m?["ZPSJugendlast"]?.GetValue<string>(), club, StringComparison.OrdinalIgnoreCase)));
    }

    private static JsonArray ReadArray(string file) =>
        File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))?.AsArray() ?? new JsonArray() : new JsonArray();
}
