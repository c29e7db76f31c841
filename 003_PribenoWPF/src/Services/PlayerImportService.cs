/*
 * Reads player lists from CSV, Excel or XML files into ImportedPlayer records, and writes an Excel
 * template whose headers the importer recognizes. ParseFile picks a parser by file extension and
 * turns exceptions inside that step into an error message. The CSV and Excel paths read a header
 * row, resolve it to column positions through MapColumns using the alias lists, then build one
 * player per data row with BuildPlayer, while the XML path looks up the same aliases on Player or
 * Spieler elements directly. Each parser returns either a non-empty list with a null error or an
 * empty list with a localized message.
 */
using System.IO;
using System.Text;
using ClosedXML.Excel;
using Pribeno.Core.Models;
using Pribeno.WPF.Localization;
using System.Xml.Linq;

namespace Pribeno.WPF.Services;

public static class PlayerImportService
{
    /// <summary>
    /// CSV and Excel headers are lowercased before an ordinal lookup in these lists, so every entry
    /// must be written in lowercase to ever match.
    /// </summary>
    private static readonly string[] AliasLastName =
        ["nachname", "name", "lastname", "familienname", "family_name", "familyname", "surname", "last_name"];

    private static readonly string[] AliasFirstName =
        ["vorname", "firstname", "first_name", "rufname", "givenname", "given_name", "vorname"];

    /// <summary>
    /// Generic names such as "wertung", "rating" and "elo" count as DWZ; a FIDE rating column needs
    /// a fide-prefixed name such as "fide_elo".
    /// </summary>
    private static readonly string[] AliasDwz =
        ["dwz", "dwzrating", "dwz_rating", "wertung", "rating", "elo", "dwzpunkte", "dwz_punkte", "national_rating"];

    private static readonly string[] AliasFideRating =
        ["fiderating", "fide_rating", "fide-rating", "fideelo", "fide_elo", "elo_fide", "elo_international", "fide_elo"];

    private static readonly string[] AliasFideId =
        ["fideid", "fide_id", "fide-id", "fidekennzahl", "fide_kennzahl", "fide_nr", "fidenr", "international_id"];

    private static readonly string[] AliasDwzId =
        ["dwzid", "dwz_id", "dwz-id", "dwzkennzahl", "dsbid", "dsb_id", "spielernummer", "zps_id", "mitgliedsnummer", "national_id"];

    private static readonly string[] AliasClub =
        ["verein", "club", "vereinsname", "verband", "clubname", "team", "mannschaft"];

    private static readonly string[] AliasBirthYear =
        ["jahrgang", "geburtsjahr", "birthyear", "birth_year", "geboren", "jg", "yob", "year_of_birth"];

    private static readonly string[] AliasTitle =
        ["titel", "title", "dwz_titel", "fide_title", "nwz_titel", "chess_title", "chesstitle"];

    /// <summary>
    /// Federation code is resolved by MapColumns and ParseXml, but it has no entry in ColumnInfo
    /// and no column in the generated template.
    /// </summary>
    private static readonly string[] AliasFedCode =
        ["nationalität", "federation", "fede", "land", "country", "nat", "fed", "verband_kürzel", "federation_code"];

    /// <summary>Erkannte Spalten für den Import-Screen: (Spaltenname, Pflicht?, erlaubte Aliaslisten).</summary>
    public static readonly (string Column, string Mand, string[] Aliases)[] ColumnInfo =
    [
        ("Nachname", "✔", AliasLastName),
        ("Vorname", "✔", AliasFirstName),
        ("DWZ", "–", AliasDwz),
        ("Verein", "–", AliasClub),
        ("DWZ-ID", "–", AliasDwzId),
        ("FIDE-ID", "–", AliasFideId),
        ("Jahrgang", "–", AliasBirthYear),
        ("Titel", "–", AliasTitle),
        ("FIDE-Rating", "–", AliasFideRating),
    ];

    /// <summary>Parst Importdatei. Gibt Player-Liste + Fehlermeldung (null bei Erfolg).</summary>
    public static (List<ImportedPlayer> Players, string? Error) ParseFile(string path)
    {
        // A path without an extension yields an empty ext, which falls through to the
        // unsupported-format message.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            return ext switch
            {
                ".csv"  => ParseCsv(path),
                ".xlsx" or ".xls" => ParseXlsx(path),
                ".xml"  => ParseXml(path),
                _       => ([], string.Format(LocalizationManager.T("Imp_Err_UnsupportedFmt"), ext))
            };
        }
        catch (Exception ex)
        {
            // Failures such as a missing file, malformed XML or an unreadable workbook come back
            // as a message with an empty list instead of propagating.
            return ([], string.Format(LocalizationManager.T("Imp_Err_ReadFmt"), ex.Message));
        }
    }

    // ── CSV ──────────────────────────────────────────────────────────────────

    private static (List<ImportedPlayer> Players, string? Error) ParseCsv(string path)
    {
        var lines = File.ReadAllLines(path, Encoding.UTF8);
        // A file holding only a header line passes this check and ends with the no-valid-rows
        // message instead.
        if (lines.Length == 0) return ([], LocalizationManager.T("Imp_Err_EmptyFile"));

        // The separator is chosen from the header line alone and then applied to every data row.
        var sep = DetectSeparator(lines[0]);
        var headers = SplitLine(lines[0], sep).Select(h => h.Trim()).ToArray();

        var mapping = MapColumns(headers);
        if (mapping is null) return ([], BuildMappingError(headers));

        var players = new List<ImportedPlayer>();
        for (int i = 1; i < lines.Length; i++)
        {
            // The line is not trimmed: a tab separator in front stands for an empty first cell.
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line)) continue;
            var cells = SplitLine(line, sep).ToArray();
            var player = BuildPlayer(cells, mapping);
            if (player is not null) players.Add(player);
        }

        return players.Count == 0
            ? ([], LocalizationManager.T("Imp_Err_NoValidRows"))
            : (players, null);
    }

    private static char DetectSeparator(string header)
    {
        int semis  = header.Count(c => c == ';');
        int commas = header.Count(c => c == ',');
        int tabs   = header.Count(c => c == '\t');
        // Ties go to semicolon, then tab over comma. For example, "Name,Vorname" counts 0/1/0 and
        // returns ',', while a header with no separators at all counts 0/0/0 and returns ';'.
        if (semis >= commas && semis >= tabs) return ';';
        if (tabs >= commas) return '\t';
        return ',';
    }

    private static IEnumerable<string> SplitLine(string line, char sep)
    {
        bool inQ = false;
        var sb = new StringBuilder();
        foreach (char c in line)
        {
            // Quote characters only toggle the quoted state and are dropped, so separators inside
            // quotes stay in the field. For example, "Berlin; Nord";1850 yields "Berlin; Nord" and
            // "1850", and a doubled quote toggles twice and leaves nothing.
            if (c == '"') { inQ = !inQ; continue; }
            if (c == sep && !inQ) { yield return sb.ToString().Trim(); sb.Clear(); continue; }
            sb.Append(c);
        }
        // The last field is always yielded, so an empty line gives one empty field and a trailing
        // separator gives a trailing empty field.
        yield return sb.ToString().Trim();
    }

    // ── Excel ────────────────────────────────────────────────────────────────

    private static (List<ImportedPlayer> Players, string? Error) ParseXlsx(string path)
    {
        using var workbook = new XLWorkbook(path);
        // Only the first worksheet is read; further sheets are ignored.
        var ws = workbook.Worksheets.First();
        var headerRow = ws.Row(1);

        // Empty header cells are kept, so that header positions line up with the column numbers.
        var headers = Enumerable.Range(1, headerRow.LastCellUsed()?.Address.ColumnNumber ?? 0)
            .Select(i => headerRow.Cell(i).GetString().Trim())
            .ToArray();

        // A sheet with no used header cell gives zero headers, so mapping fails and the error
        // reports the missing header.
        var mapping = MapColumns(headers);
        if (mapping is null) return ([], BuildMappingError(headers));

        // When no row is used, lastRow falls back to 1 and the data loop does not run.
        int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
        var players = new List<ImportedPlayer>();

        for (int r = 2; r <= lastRow; r++)
        {
            var row = ws.Row(r);
            if (row.IsEmpty()) continue;
            // Cells are read only up to the header count, so values to the right of the last
            // header are ignored and every row has the same length.
            var cells = Enumerable.Range(1, headers.Length)
                .Select(i => row.Cell(i).GetString().Trim())
                .ToArray();
            var player = BuildPlayer(cells, mapping);
            if (player is not null) players.Add(player);
        }

        return players.Count == 0
            ? ([], LocalizationManager.T("Imp_Err_NoValidRows"))
            : (players, null);
    }

    // ── XML ──────────────────────────────────────────────────────────────────

    private static (List<ImportedPlayer> Players, string? Error) ParseXml(string path)
    {
        var doc = XDocument.Load(path);
        var players = new List<ImportedPlayer>();

        // Matching uses the local name only, so namespaces are ignored, and elements are found at
        // any depth, including nested ones.
        foreach (var el in doc.Descendants().Where(e =>
            e.Name.LocalName.Equals("Player", StringComparison.OrdinalIgnoreCase) ||
            e.Name.LocalName.Equals("Spieler", StringComparison.OrdinalIgnoreCase)))
        {
            // Aliases are tried in list order, and for each alias an attribute is checked before a
            // child element. For example, <Player rating="1700"><dwz>1800</dwz></Player> gives DWZ
            // 1800, because the first alias "dwz" already finds the child.
            string GetAttr(string[] aliases)
            {
                foreach (var alias in aliases)
                {
                    var attr = el.Attributes().FirstOrDefault(a =>
                        a.Name.LocalName.Equals(alias, StringComparison.OrdinalIgnoreCase));
                    if (attr is not null && !string.IsNullOrWhiteSpace(attr.Value))
                        return attr.Value.Trim();
                    var child = el.Elements().FirstOrDefault(c =>
                        c.Name.LocalName.Equals(alias, StringComparison.OrdinalIgnoreCase));
                    if (child is not null && !string.IsNullOrWhiteSpace(child.Value))
                        return child.Value.Trim();
                }
                // Returns null despite the non-nullable signature; callers treat it as an absent
                // value, and TryInt turns it into null.
                return null!;
            }

            var last  = GetAttr(AliasLastName);
            var first = GetAttr(AliasFirstName);
            // Elements without both names are skipped silently, so the error appears only when no
            // element qualifies.
            if (string.IsNullOrWhiteSpace(last) || string.IsNullOrWhiteSpace(first)) continue;

            players.Add(new ImportedPlayer(
                last, first,
                TryInt(GetAttr(AliasDwz)),
                TryInt(GetAttr(AliasFideRating)),
                GetAttr(AliasFideId),
                GetAttr(AliasDwzId),
                GetAttr(AliasClub),
                TryInt(GetAttr(AliasBirthYear)),
                GetAttr(AliasTitle),
                GetAttr(AliasFedCode)));
        }

        return players.Count == 0
            ? ([], LocalizationManager.T("Imp_Err_NoValidXml"))
            : (players, null);
    }

    // ── Column mapping ───────────────────────────────────────────────────────

    private sealed record ColumnMapping(
        int LastNameIdx, int FirstNameIdx,
        int? DwzIdx = null, int? FideRatingIdx = null,
        int? FideIdIdx = null, int? DwzIdIdx = null,
        int? ClubIdx = null, int? BirthYearIdx = null, int? TitleIdx = null, int? FedCodeIdx = null);

    /// <summary>
    /// When several headers match one alias list, the leftmost header wins regardless of alias
    /// order. For example, "Elo;DWZ" maps DWZ to column 0.
    /// </summary>
    private static ColumnMapping? MapColumns(string[] headers)
    {
        int Find(string[] aliases)
        {
            // Each header is lowercased and stripped of U+FEFF characters at either end, so a
            // byte-order mark stuck to the first header does not block the match.
            for (int i = 0; i < headers.Length; i++)
                if (aliases.Contains(headers[i].ToLowerInvariant().Trim('\uFEFF')))
                    return i;
            return -1;
        }
        // Optional columns that are not found become null, so At skips them.
        int? Opt(string[] a) { int v = Find(a); return v < 0 ? null : v; }

        int li = Find(AliasLastName);
        int fi = Find(AliasFirstName);
        // Last and first name are the only required columns; the mapping fails without either.
        if (li < 0 || fi < 0) return null;
        return new ColumnMapping(li, fi, Opt(AliasDwz), Opt(AliasFideRating),
            Opt(AliasFideId), Opt(AliasDwzId), Opt(AliasClub),
            Opt(AliasBirthYear), Opt(AliasTitle), Opt(AliasFedCode));
    }

    private static ImportedPlayer? BuildPlayer(string[] cells, ColumnMapping m)
    {
        // Rows too short to hold both name cells are dropped. For example, with last name at index
        // 0 and first name at index 3, a row of three cells returns null.
        if (cells.Length <= Math.Max(m.LastNameIdx, m.FirstNameIdx)) return null;
        var last  = cells[m.LastNameIdx].Trim();
        var first = cells[m.FirstNameIdx].Trim();
        if (string.IsNullOrWhiteSpace(last) || string.IsNullOrWhiteSpace(first)) return null;

        return new ImportedPlayer(
            last, first,
            TryInt(At(cells, m.DwzIdx)),
            TryInt(At(cells, m.FideRatingIdx)),
            At(cells, m.FideIdIdx),
            At(cells, m.DwzIdIdx),
            At(cells, m.ClubIdx),
            TryInt(At(cells, m.BirthYearIdx)),
            At(cells, m.TitleIdx),
            At(cells, m.FedCodeIdx));
    }

    // ── Template generation ─────────────────────────────────────────────────

    public static void GenerateTemplate(string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Spieler");

        // These header texts match ColumnInfo in order, and each one lowercases to an alias, for
        // example "FIDE-Rating" to "fide-rating", so the template imports back without renaming.
        string[] headers = ["Nachname", "Vorname", "DWZ", "Verein", "DWZ-ID", "FIDE-ID", "Jahrgang", "Titel", "FIDE-Rating"];
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(1, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromArgb(44, 44, 44);
            cell.Style.Font.FontColor = XLColor.White;
        }

        ws.Cell(2, 1).Value = "Müller";       ws.Cell(2, 2).Value = "Hans";
        // Ratings and years are stored as numbers, while IDs are stored as text so that the sample
        // keeps them as strings.
        ws.Cell(2, 3).Value = 1850;           ws.Cell(2, 4).Value = "SC Berlin";
        ws.Cell(2, 5).Value = "10123456";     ws.Cell(2, 6).Value = "4600123";
        ws.Cell(2, 7).Value = 1988;           ws.Cell(2, 8).Value = "FM";   ws.Cell(2, 9).Value = 2250;

        // Column widths are sized to their contents after all values are written.
        ws.Columns().AdjustToContents();
        wb.SaveAs(path);
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private static string? At(string[] arr, int? idx)
        => idx.HasValue && idx < arr.Length ? arr[idx.Value].Trim() is { Length: > 0 } v ? v : null : null;

    /// <summary>
    /// Null, blank or non-integer text such as "1850.5" gives null instead of failing the row.
    /// </summary>
    private static int? TryInt(string? s) => int.TryParse(s, out var v) ? v : null;

    private static string BuildMappingError(string[] found)
    {
        // Only the first ten headers are listed, to keep the message short; without any headers,
        // the localized no-header text is shown.
        string present = found.Length > 0
            ? string.Join(", ", found.Take(10))
            : LocalizationManager.T("Imp_Err_NoHeader");
        return string.Format(LocalizationManager.T("Imp_Err_MappingFmt"), present);
    }
}
