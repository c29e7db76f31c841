/*
 * Parses a tie-break code of the form acronym[:score]/option/... into a TieBreakDescriptor and
 * writes it back in a fixed, normalised form. Parse splits on '/', reads the first part as the
 * acronym with an optional team score, then matches each further part against the flag and
 * numbered options, collecting unrecognised parts in the caller's list. ParseList applies Parse to
 * many codes and drops the null results. ToString rebuilds the code from the fields, so its option
 * order can differ from the uppercased source kept in Raw.
 */
using System.Globalization;

namespace Pribeno.Core.Fide;

/// <summary>
/// Tie-break code from a TRF file: an acronym, an optional team score after ':'
/// and options separated by '/'.
/// </summary>
public sealed class TieBreakDescriptor
{
    public string Acronym = CheckedText.Item;

    public string TeamScore;

    /// <summary>
    /// Cut and Median stay 0 when absent; Parse only sets positive values, and ToString omits zero.
    /// </summary>
    public int Cut;

    public int Median;

    /// <summary>
    /// Null when no L option was given; unlike the other numbered options it may be zero or
    /// negative.
    /// </summary>
    public int? KoyaLimitDelta;

    public int? SsscFactor;

    public bool ForfeitsAsPlayed;

    public bool ForeBuchholz;

    /// <summary>
    /// The whole trimmed code in upper case, options included.
    /// </summary>
    public string Raw = CheckedText.Item;

    /// <summary>
    /// Parses a single code. Returns <see langword="null" /> when the text is empty
    /// or has no acronym. Unrecognised parts are added to <paramref name="unknownParts" />.
    /// </summary>
    public static TieBreakDescriptor Parse(string text, List<string> unknownParts = null)
    {
        // Whitespace-only text returns null before any descriptor is built.
        string text2 = text.Trim();
        if (text2.Length == 0)
        {
            return null;
        }

        TieBreakDescriptor tieBreakDescriptor = new TieBreakDescriptor
        {
            Raw = text2.ToUpperInvariant()
        };
        string[] array = text2.Split('/');
        string text3 = array[0].Trim();
        // Only the first part, before any '/', can carry a ':' team score.
        int num = text3.IndexOf(':');
        if (num >= 0)
        {
            string text4 = text3;
            int length = num + 1;
            string text5 = text4.Substring(length, text4.Length - length).Trim().ToUpperInvariant();
            bool flag;
            // Only these two score names are kept; any other is reported with the score prefix,
            // and the acronym is still taken from the text before ':'.
            if (text5 == CheckedText.SSSC2 || text5 == CheckedText.SSSC)
            {
                flag = true;
            }
            else
            {
                flag = false;
            }

            if (flag)
            {
                tieBreakDescriptor.TeamScore = text5;
            }
            else
            {
                unknownParts?.Add(CheckedText.ScoreField + text5);
            }

            text3 = text3.Substring(0, num).Trim();
        }

        tieBreakDescriptor.Acronym = text3.ToUpperInvariant();
        // An unknown score has already been added to unknownParts, so a code like ':X' can report
        // a part and still return null.
        if (tieBreakDescriptor.Acronym.Length == 0)
        {
            return null;
        }

        // A later occurrence of the same option overwrites an earlier one. Example: 'xy/c2/m1'
        // gives acronym XY, Cut 2 and Median 1.
        foreach (string item in array.Skip(1))
        {
            string text6 = item.Trim().ToUpperInvariant();
            if (text6.Length == 0)
            {
                continue;
            }

            if (text6 == CheckedText.FORFEITS)
            {
                tieBreakDescriptor.ForfeitsAsPlayed = true;
                continue;
            }

            if (text6 == CheckedText.SOSTart)
            {
                tieBreakDescriptor.ForeBuchholz = true;
                continue;
            }

            // Numbered options need the letter plus a parsable number; 'C0' or a bare 'C' fails
            // here and ends in the unknown parts. NumberStyles.Integer also accepts a leading
            // sign.
            if (text6.Length >= 2 && text6[0] == 'C' && int.TryParse(text6.Substring(1, text6.Length - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) && result > 0)
            {
                tieBreakDescriptor.Cut = result;
                continue;
            }

            if (text6.Length >= 2 && text6[0] == 'M' && int.TryParse(text6.Substring(1, text6.Length - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result2) && result2 > 0)
            {
                tieBreakDescriptor.Median = result2;
                continue;
            }

            if (text6.Length >= 2 && text6[0] == 'L' && int.TryParse(text6.Substring(1, text6.Length - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result3))
            {
                tieBreakDescriptor.KoyaLimitDelta = result3;
                continue;
            }

            if (text6.Length >= 2 && text6[0] == 'K' && int.TryParse(text6.Substring(1, text6.Length - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result4) && result4 > 0)
            {
                tieBreakDescriptor.SsscFactor = result4;
                continue;
            }

            // An unmatched option is recorded with the module prefix instead of rejecting the
            // whole code.
            unknownParts?.Add(CheckedText.Module + text6);
        }

        return tieBreakDescriptor;
    }

    /// <summary>
    /// Parses a list of codes, skipping those that cannot be parsed.
    /// </summary>
    public static List<TieBreakDescriptor> ParseList(IEnumerable<string> codes, List<string> unknownParts = null)
    {
        // Codes for which Parse returns null are skipped; the rest keep their input order.
        return codes.Select((string c) => Parse(c, unknownParts)).Where((TieBreakDescriptor c) => c != null).Select((TieBreakDescriptor c) => c).ToList();
    }

    public override string ToString()
    {
        // The output order is fixed: acronym, score, median, cut, L, K, then the two flags. A code
        // parsed from 'XY/C2/M1' is therefore printed with the median before the cut.
        string text = Acronym;
        if (TeamScore != null)
        {
            text = text + CheckedText.ScoreField + TeamScore;
        }

        if (Median > 0)
        {
            text = text + CheckedText.MedianPrefix + Median.ToString();
        }

        if (Cut > 0)
        {
            text = text + CheckedText.CutPrefix + Cut.ToString();
        }

        int? koyaLimitDelta = KoyaLimitDelta;
        int num;
        if (koyaLimitDelta.HasValue)
        {
            num = koyaLimitDelta.GetValueOrDefault();
            text = text + CheckedText.KoyaPrefix + num.ToString();
        }

        koyaLimitDelta = SsscFactor;
        if (koyaLimitDelta.HasValue)
        {
            num = koyaLimitDelta.GetValueOrDefault();
            text = text + CheckedText.SSSCPrefix + num.ToString();
        }

        if (ForeBuchholz)
        {
            text += CheckedText.SOSTartSuffix;
        }

        if (ForfeitsAsPlayed)
        {
            text += CheckedText.FORFEITSSuffix;
        }

        return text;
    }
}
