/*
 * Prepares text for a fixed-column export. Asciify maps each character through Map, so the output
 * is pure ASCII but can be longer than the input. Put and PutRight write that output into a
 * caller-owned character buffer at 1-based columns and clip to the buffer. ToLatin1Bytes encodes
 * the finished content.
 */
using System.Text;

namespace Pribeno.Core.Fide;

/// <summary>
/// Output text hygiene for the Trf export:
/// - Asciify: transliterates accented letters to base letters; any other non-ASCII character
///   becomes a placeholder.
/// - Put/PutRight: column writes into a character buffer; characters that do not fit are dropped.
/// - ToLatin1Bytes: ISO 8859-1 serialization.
/// </summary>
public static class TrfText
{
    /// <summary>Colour digits of the first-round colour record: 0 = white, 1 = black.</summary>
    public const int ColourWhite = 0, ColourBlack = 1;

    /// <summary>
    /// Transliterates accented letters to base letters and any other character outside
    /// ASCII to '#'.
    /// </summary>
    public static string Asciify(string s)
    {
        // Null yields an empty string, and an empty string is returned unchanged.
        if (string.IsNullOrEmpty(s)) return s ?? string.Empty;

        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
            sb.Append(Map(ch));
        return sb.ToString();
    }

    /// <summary>
    /// "Müller" becomes "Mueller", one character longer, which shifts field widths; any unlisted
    /// non-ASCII letter becomes a single '#'.
    /// </summary>
    private static string Map(char ch) => ch switch
    {
        // German umlauts as two letters (closer to the German rendering than a bare vowel).
        'ä' => "ae", 'ö' => "oe", 'ü' => "ue",
        'Ä' => "Ae", 'Ö' => "Oe", 'Ü' => "Ue", 'ß' => "ss",
        // Other transliterations.
        'à' or 'á' or 'â' or 'ã' or 'å' => "a",
        'À' or 'Á' or 'Â' => "A",
        'è' or 'é' or 'ê' or 'ë' => "e",
        'È' or 'É' or 'Ê' => "E",
        'ì' or 'í' or 'î' or 'ï' or 'ı' => "i",
        'Í' or 'İ' => "I",
        'ò' or 'ó' or 'ô' or 'õ' => "o",
        'Ò' or 'Ó' => "O",
        'ù' or 'ú' or 'û' => "u",
        'Ú' => "U",
        'ñ' => "n",
        'Ñ' => "N",
        'ç' => "c",
        'Ç' => "C",
        'ş' => "s",
        'Ş' => "S",
        'ğ' => "g",
        'Ğ' => "G",
        'ý' or 'ÿ' => "y",

        _ => ch < 128 ? ch.ToString() : "#",
    };

    /// <summary>
    /// Writes a left justified, asciified copy of <paramref name="value"/> into <paramref name="buf"/>
    /// starting at the given 1-based column; characters that do not fit are dropped.
    /// </summary>
    public static void Put(char[] buf, int start1, string value)
    {
        string ascii = Asciify(value);
        // start1 must be at least 1, because 0 would write to index -1; columns past the buffer
        // end are silently skipped.
        int start0 = start1 - 1;
        for (int i = 0; i < ascii.Length && start0 + i < buf.Length; i++)
            buf[start0 + i] = ascii[i];
    }

    /// <summary>
    /// Writes an asciified copy of <paramref name="value"/> right aligned into a field of
    /// <paramref name="width"/> columns starting at 1-based column <paramref name="start1"/>;
    /// if <paramref name="value"/> is longer than <paramref name="width"/> characters, only the
    /// first <paramref name="width"/> characters are kept.
    /// </summary>
    public static void PutRight(char[] buf, int start1, int width, string value)
    {
        string ascii = Asciify(value);
        // Truncation keeps the leftmost characters: width 4 turns "12345" into "1234", and "7"
        // lands at column start1+3.
        if (ascii.Length > width) ascii = ascii[..width];
        // Put asciifies again, which leaves already-ASCII text unchanged.
        Put(buf, start1 + (width - ascii.Length), ascii);
    }

    /// <summary>Content as ISO-8859-1 bytes.</summary>
    public static byte[] ToLatin1Bytes(string content)
        => Encoding.Latin1.GetBytes(content);
}
