/*
 * Fetches a zipped rating list over HTTP, extracts its XML file, and turns that XML into
 * FideRatingEntry records one element at a time. DownloadAsync must finish before its returned
 * path is passed to ParseXml, whose lazy output can feed BuildLookup to get one entry per ID.
 * ApplyTo then copies a looked-up entry's values onto a Player and reports whether anything
 * changed. One static HttpClient is shared by all calls and instances.
 */
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using System.Globalization;
using System.IO.Compression;
using System.Xml;

namespace Pribeno.Core.Services;

/// <summary>
/// Downloads and parses the public FIDE rating lists (XML).
/// </summary>
public sealed class FideRatingListService
{
    private static readonly HttpClient Http = MakeClient();

    private static HttpClient MakeClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd(Res.UA);
        return c;
    }

    /// <summary>
    /// Any kind other than Standard, Rapid or Blitz falls through to the Res.RaWomen address.
    /// </summary>
    public static string UrlFor(FideRatingListKind kind) => kind switch
    {
        FideRatingListKind.Standard => Res.RaStd,
        FideRatingListKind.Rapid => Res.RaRapid,
        FideRatingListKind.Blitz => Res.RaBlitz,
        _ => Res.RaWomen,
    };

    /// <summary>Downloads the zip and extracts it. Returns the path of the extracted XML.</summary>
    public async Task<string> DownloadAsync(FideRatingListKind kind, string targetDir,
        CancellationToken ct = default)
    {
        // Runs before any directory, file or network work is started.
        LicenseService.Instance.RequireFeature(Feature.FideListSync);

        Directory.CreateDirectory(targetDir);
        // The name is lowercased, so Standard gives fide_standard.zip in targetDir, and
        // File.Create replaces an earlier file of that name.
        var zip = Path.Combine(targetDir, $"fide_{kind}.zip".ToLowerInvariant());

        // ResponseHeadersRead lets the body be copied straight to disk instead of being buffered
        // in memory, and the block closes the file stream before the zip is opened.
        using (var resp = await Http.GetAsync(UrlFor(kind), HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            await using var fs = File.Create(zip);
            await resp.Content.CopyToAsync(fs, ct);
        }

        using (var archive = ZipFile.OpenRead(zip))
        {
            // Only the first entry whose name ends with Res.XmlEx, compared case-insensitively, is
            // used, and an archive with none throws.
            var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(Res.XmlEx, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException(Res.X);
            // entry.Name drops any folder path inside the archive, so the XML lands directly in
            // targetDir and overwrites a previous extract.
            var xml = Path.Combine(targetDir, entry.Name);
            entry.ExtractToFile(xml, overwrite: true);
            // A failed delete is swallowed, so the extracted path is still returned.
            try { File.Delete(zip); } catch { }
            return xml;
        }
    }

    /// <summary>
    /// Liest die FIDE-XML-Liste streamend, Spieler fuer Spieler.
    /// </summary>
    public static IEnumerable<FideRatingEntry> ParseXml(string xmlPath)
    {
        // As an iterator, this opens the file only when enumeration starts and keeps it open until
        // enumeration ends or the enumerator is disposed.
        using var fs = File.OpenRead(xmlPath);
        foreach (var e in ParseXml(fs)) yield return e;
    }

    public static IEnumerable<FideRatingEntry> ParseXml(Stream stream)
    {
        // Ignoring the DTD lets a file with a DOCTYPE be read instead of rejected.
        var settings = new XmlReaderSettings
        {
            IgnoreWhitespace = true, IgnoreComments = true,
            DtdProcessing = DtdProcessing.Ignore
        };
        using var reader = XmlReader.Create(stream, settings);

        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element || reader.Name != Res.PL) continue;

            // Jeden Player-Knoten einlesen
            long fideId = 0;
            string name = Res.E, sex = Res.E, title = Res.E, wt = Res.E, fed = Res.E;
            int? rating = null, blitz = null, rapid = null, birthYear = null;

            // The subtree reader confines the inner loop to one matched element, and disposing it
            // at the end of each iteration moves the outer reader past that element.
            using var sub = reader.ReadSubtree();
            var current = Res.E;
            while (sub.Read())
            {
                // Each text node is assigned to the most recently opened element name, so the
                // child element it sits in decides the field.
                if (sub.NodeType == XmlNodeType.Element) current = sub.Name;
                else if (sub.NodeType == XmlNodeType.Text)
                {
                    var val = sub.Value.Trim();
                    switch (current)
                    {
                        // A failed parse leaves fideId at 0, which drops the record below.
                        case Res.Id: long.TryParse(val, out fideId); break;
                        case Res.N: name = val; break;
                        case Res.Fed: fed = val; break;
                        case Res.S: sex = val; break;
                        case Res.T: title = val; break;
                        case Res.WT: wt = val; break;
                        case Res.R: rating = TryParseInt(val); break;
                        case Res.Bl: blitz = TryParseInt(val); break;
                        case Res.Rp: rapid = TryParseInt(val); break;
                        case Res.B: birthYear = ParseYear(val); break;
                    }
                }
            }

            if (fideId <= 0) continue;
            yield return new FideRatingEntry(fideId, name, fed, sex, title, rating, rapid, blitz,
                birthYear, wt);
        }
    }

    /// <summary>
    /// Baut ein Lookup nach FIDE-ID fuer schnelles Matching gegen Player.
    /// </summary>
    public static Dictionary<long, FideRatingEntry> BuildLookup(IEnumerable<FideRatingEntry> entries)
    {
        var d = new Dictionary<long, FideRatingEntry>();
        foreach (var e in entries)
        {
            // Indexer assignment means a later duplicate ID replaces the earlier entry instead of
            // throwing.
            d[e.FideId] = e;
        }
        return d;
    }

    /// <summary>
    /// Prueft, ob sich an einem Spieler FIDE-Wert, Titel, Land oder
    /// Geburtsjahr geaendert hat, und uebernimmt die neuen Werte.
    /// Gibt true zurueck, wenn sich etwas geaendert hat.
    /// </summary>
    public static bool ApplyTo(Player player, FideRatingEntry entry)
    {
        var changed = false;

        // Unlike the fields below, the rating is copied even when the entry has none, so a player
        // at 2100 with an entry rating of null ends with null, and the method returns true.
        if (player.FideRating != entry.Rating)
        {
            player.FideRating = entry.Rating;
            changed = true;
        }

        // An empty title or federation in the entry never clears the player's value.
        if (!string.IsNullOrEmpty(entry.Title) && player.Title != entry.Title)
        {
            player.Title = entry.Title;
            changed = true;
        }

        if (!string.IsNullOrEmpty(entry.Federation) && player.FederationCode != entry.Federation)
        {
            player.FederationCode = entry.Federation;
            changed = true;
        }

        if (entry.BirthYear is int y && player.BirthYear != y)
        {
            player.BirthYear = y;
            changed = true;
        }

        return changed;
    }

    /// <summary>Parst die FIDE-ID aus einem String (gibt null bei Fehlern).</summary>
    public static long? TryParseFideId(string? fideId)
    {
        // Null, blank, non-numeric, zero and negative input all give null, while " 123 " gives
        // 123.
        if (!long.TryParse(fideId?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var id) || id <= 0)
            return null;
        return id;
    }

    private static int? TryParseInt(string s)
    {
        // Zero and negative values count as missing, so "0" gives null.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) || v <= 0)
            return null;
        return v;
    }

    /// <summary>
    /// Only years strictly between 1850 and 2100 are kept, so "1985-03-01" gives 1985, while "1850"
    /// or "85" give null.
    /// </summary>
    private static int? ParseYear(string s)
    {
        // Nur die ersten vier Zeichen zaehlen, auch bei einem vollen Datum
        if (s.Length >= 4 && int.TryParse(s[..4], out var y) && y > 1850 && y < 2100)
            return y;
        return null;
    }
}
