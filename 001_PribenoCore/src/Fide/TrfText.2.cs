using System.Text;

namespace Pribeno.Core.Fide;

/// <summary>Text encoding helpers for TRF lines.</summary>
public static class TrfText
{
    /// <summary>Maps a string to TRF-safe ASCII (the file is byte-oriented ISO 8859-1):
    /// umlauts get their ae/oe/ue/ss digraphs, diacritics drop to their
    /// base letter, anything else non-representable becomes '?', and C0/DEL control
    /// characters are removed because TRF names are fixed-width fields that padding
    /// already fills.</summary>
    public static string Asciify(string? s)
    {
        // Null comes back as "", and an empty string is returned unchanged.
        if (string.IsNullOrEmpty(s))
        {
            return s ?? "";
        }

        StringBuilder sb = new(s.Length);
        foreach (char c in s)
        {
            // Control characters are dropped instead of replaced, so the output can be shorter
            // than the input.
            if (c < 32 || c == 127)
            {
                continue;
            }

            // Digraph mappings lengthen the string, e.g. "Müller" becomes "Mueller", so field
            // widths must be applied to the converted text.
            sb.Append(c switch
            {
                'ä' => "ae", 'ö' => "oe", 'ü' => "ue",
                'Ä' => "Ae", 'Ö' => "Oe", 'Ü' => "Ue", 'ß' => "ss",
                'à' or 'á' or 'â' or 'ã' or 'å' => "a",
                'À' or 'Á' or 'Â' => "A",
                'è' or 'é' or 'ê' or 'ë' => "e",
                'È' or 'É' or 'Ê' => "E",
                'ì' or 'í' or 'î' or 'ï' => "i",
                'Í' => "I",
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
                'ı' => "i",
                'İ' => "I",
                'ğ' => "g",
                'Ğ' => "G",
                'ý' or 'ÿ' => "y",
                _ => c < 128 ? c.ToString() : "?"
            });
        }

        return sb.ToString();
    }

    /// <summary>Writes a left-justified string at the 1-based column position
    /// (truncating to fit, no padding beyond the value).</summary>
    public static void Put(char[] buf, int start1, string? value)
    {
        string s = Asciify(value);
        int origin = start1 - 1;
        // Characters past the end of the buffer are silently cut off, and existing buffer content
        // after the value is left as it is.
        for (int i = 0; i < s.Length && origin + i < buf.Length; i++)
        {
            buf[origin + i] = s[i];
        }
    }

    /// <summary>Right-justifies a value into a field of width <paramref name="width"/>
    /// starting at 1-based column <paramref name="start1"/>.</summary>
    public static void PutRight(char[] buf, int start1, int width, string? value)
    {
        string s = Asciify(value);
        // Overlong values keep their leftmost characters.
        if (s.Length > width)
        {
            s = s[..width];
        }

        // Put converts the string a second time, which has no effect on text that is already
        // ASCII.
        Put(buf, start1 + width - s.Length, s);
    }

    /// <summary>Converts a TRF string to ISO 8859-1 bytes (Asciify guarantees it is representable).</summary>
    public static byte[] ToLatin1Bytes(string content)
        => Encoding.Latin1.GetBytes(content);
}
