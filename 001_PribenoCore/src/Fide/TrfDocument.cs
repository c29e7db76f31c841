/*
 * Reads tie-break codes such as BH/C1 or TPR:FS into descriptor objects, writes them back in a
 * normalized form, and maps them to TiebreakerType values. Parse splits a code on '/', takes an
 * optional :TS or :FS suffix on the acronym and recognizes a fixed set of modifiers. Anything it
 * does not recognize goes to the caller's optional unknown-parts list instead of failing the
 * parse. ToTiebreakerType returns null for codes it cannot evaluate. GetValue reads the matching
 * number from a player: START becomes the negated starting rank, so a lower starting rank sorts
 * higher in descending order, and unlisted types give 0.
 */
using System.Globalization;
using Pribeno.Core.Models;

namespace Pribeno.Core.Fide;

/// <summary>One tie-break code: acronym plus modifiers (only those relevant to the calculation).</summary>
public sealed class TieBreakDescriptor
{
    /// <summary>Tie-break acronym.</summary>
    public string Acronym = "";

    /// <summary>Team modifier &lt;Acronym&gt;:TS or &lt;Acronym&gt;:FS.</summary>
    public string? TeamScore;

    /// <summary>Buchholz cut-off (number of lowest opponent scores to omit).</summary>
    public int Cut;

    /// <summary>Median Buchholz cut-off.</summary>
    public int Median;

    /// <summary>Koya: <c>null</c> = unused, otherwise the delta to the limit.</summary>
    public int? KoyaLimitDelta;

    /// <summary>SSSC factor (K); <c>null</c> = unused.</summary>
    public int? SsscFactor;

    /// <summary>"F": forfeits counted with their actual result.</summary>
    public bool ForfeitsAsPlayed;

    /// <summary>"FB": Fore Buchholz modifier.</summary>
    public bool ForeBuchholz;

    /// <summary>
    /// Trimmed, uppercased input text, including unrecognized modifiers; it is what gets reported
    /// when the code cannot be mapped.
    /// </summary>
    public string Raw = "";

    /// <summary>Parses a tie-break code like <c>BH</c>, <c>BH/C1</c>, <c>TPR:FS</c>.</summary>
    public static TieBreakDescriptor? Parse(string text, List<string>? unknownParts = null)
    {
        // Blank input yields null, which ParseList then drops.
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return null;

        var descriptor = new TieBreakDescriptor { Raw = trimmed.ToUpperInvariant() };
        // The first '/'-separated part holds the acronym and the rest are modifiers, so "BH/C1/F"
        // gives acronym BH with Cut 1 and ForfeitsAsPlayed set.
        var parts = trimmed.Split('/');
        var first = parts[0].Trim();

        // Team modifier directly on the acronym: "TPR:TS" / "TPR:FS"
        var colon = first.IndexOf(':');
        // A colon suffix other than TS or FS is reported with its colon, e.g. ":XS", and dropped,
        // but the acronym before the colon is still used.
        if (colon >= 0)
        {
            var suffix = first[(colon + 1)..].Trim().ToUpperInvariant();
            if (suffix is "TS" or "FS")
                descriptor.TeamScore = suffix;
            else
                unknownParts?.Add(":" + suffix);

            first = first[..colon].Trim();
        }

        descriptor.Acronym = first.ToUpperInvariant();
        // A code that is only a suffix, such as ":TS", has no acronym and is discarded as null.
        if (descriptor.Acronym.Length == 0)
            return null;

        // Modifiers are matched case-insensitively, and a repeated kind overwrites the earlier
        // value, so "BH/C1/C2" ends with Cut 2.
        foreach (var raw in parts.Skip(1))
        {
            var modifier = raw.Trim().ToUpperInvariant();
            if (modifier.Length == 0)
                continue;

            // Exact flags are tested before the prefix rules; FB is accepted only as the whole
            // modifier.
            if (modifier == "F")
            {
                descriptor.ForfeitsAsPlayed = true;
                continue;
            }

            if (modifier == "FB")
            {
                descriptor.ForeBuchholz = true;
                continue;
            }

            // C needs a positive integer after it, so "C0" or "CX" falls through to the unknown
            // modifiers; M and K follow the same rule.
            if (modifier.Length >= 2 && modifier[0] == 'C' &&
                int.TryParse(modifier[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var cut) && cut > 0)
            {
                descriptor.Cut = cut;
                continue;
            }

            if (modifier.Length >= 2 && modifier[0] == 'M' &&
                int.TryParse(modifier[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var median) && median > 0)
            {
                descriptor.Median = median;
                continue;
            }

            // The Koya delta needs an explicit sign, which is parsed with the digits, so "L+1"
            // gives 1 and "L-2" gives -2, while "L1" is rejected.
            if (modifier.Length >= 3 && modifier[0] == 'L' &&
                modifier[1] is '+' or '-' &&
                int.TryParse(modifier[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var koyaDelta))
            {
                descriptor.KoyaLimitDelta = koyaDelta;
                continue;
            }

            if (modifier.Length >= 2 && modifier[0] == 'K' &&
                int.TryParse(modifier[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ssscFactor) && ssscFactor > 0)
            {
                descriptor.SsscFactor = ssscFactor;
                continue;
            }

            // Unrecognized modifiers are recorded with a "Modifier " prefix and otherwise ignored;
            // the descriptor is still returned.
            unknownParts?.Add("Modifier " + modifier);
        }

        return descriptor;
    }

    /// <summary>
    /// Parses the codes in order and drops null results. All codes share one unknown-parts list, so
    /// the caller collects every unrecognized piece together.
    /// </summary>
    public static List<TieBreakDescriptor> ParseList(
        IEnumerable<string> codes, List<string>? unknownParts = null) =>
        codes.Select(c => Parse(c, unknownParts)).Where(d => d is not null).Select(d => d!).ToList();

    /// <summary>
    /// Rebuilds the code in a fixed modifier order (team suffix, M, C, L, K, FB, F) whatever the
    /// input order was, and leaves out unrecognized parts, so "bh/f/c1" becomes "BH/C1/F".
    /// </summary>
    public override string ToString()
    {
        var text = Acronym;
        if (TeamScore is not null)
            text += ":" + TeamScore;
        if (Median > 0)
            text += "/M" + Median;
        if (Cut > 0)
            text += "/C" + Cut;
        // A non-negative delta gets an explicit '+' so that the L rule in Parse accepts the output
        // again; zero is written as "L+0".
        if (KoyaLimitDelta is { } delta)
            text += "/L" + (delta >= 0 ? "+" : "") + delta;
        if (SsscFactor is { } factor)
            text += "/K" + factor;
        if (ForeBuchholz)
            text += "/FB";
        if (ForfeitsAsPlayed)
            text += "/F";

        return text;
    }
}

/// <summary>
/// Maps tie-break acronyms to tie-break types.
/// </summary>
public static class TieBreakMapping
{
    /// <summary>
    /// Returns null for S, P, KAR and unlisted acronyms, for BH with a cut of 3 or more, for FB or
    /// SB with a cut or median, for DE with /F and for KY with a limit delta. For BH a median
    /// modifier wins over any cut, and BH with FB and no cut becomes ForeBuchholz.
    /// </summary>
    public static TiebreakerType? ToTiebreakerType(TieBreakDescriptor d) => d.Acronym switch
    {
        "S" => null,
        "BU" => TiebreakerType.BuchholzFull,
        "BH" => d.Median >= 1 ? TiebreakerType.MedianBuchholz :
                d.Cut switch
                {
                    0 => d.ForeBuchholz ? TiebreakerType.ForeBuchholz : TiebreakerType.BuchholzFull,
                    1 => TiebreakerType.BuchholzCut1,
                    2 => TiebreakerType.BuchholzCut2,
                    _ => null // higher cuts are not supported
                },
        "FB" => d.Cut == 0 && d.Median == 0 ? TiebreakerType.ForeBuchholz : null,
        "SB" => d.Cut == 0 && d.Median == 0 ? TiebreakerType.SonnebornBerger : null,
        "DE" => d.ForfeitsAsPlayed ? null : TiebreakerType.DirectEncounter,
        "R" => TiebreakerType.NumberOfWins,
        "RR" => TiebreakerType.FideWins,
        "NUB" => TiebreakerType.GamesWonOtb,
        "TB" => TiebreakerType.BlackGamesPlayed,
        "TBP" => TiebreakerType.BlackGamesWon,
        "P" => null,
        "PC" => TiebreakerType.Cumulative,
        "NPA" => TiebreakerType.RoundsElectedToPlay,
        "AOB" => TiebreakerType.AverageOpponentBuchholz,
        "ARO" => TiebreakerType.AverageOpponent,
        "PP" => TiebreakerType.PerfectPerformance,
        "APP" => TiebreakerType.AveragePerformanceOfOpponents,
        "APA" => TiebreakerType.AveragePerfectPerformanceOfOpponents,
        "KY" => d.KoyaLimitDelta is null ? TiebreakerType.Koya : null,
        "MPS" => TiebreakerType.StandardPoints,
        "TPR" => TiebreakerType.PerformanceRating,
        "KAR" => null,
        "START" => TiebreakerType.TournamentPairingNumber,
        _ => null
    };

    /// <summary>Value of a criterion on the player's record (for the standings check).</summary>
    public static double GetValue(TournamentPlayer p, TiebreakerType type) => type switch
    {
        TiebreakerType.BuchholzFull => p.BuchholzFull,
        TiebreakerType.BuchholzCut1 => p.BuchholzCut1,
        TiebreakerType.BuchholzCut2 => p.BuchholzCut2,
        TiebreakerType.MedianBuchholz => p.MedianBuchholz,
        TiebreakerType.DoubleBuchholz => p.DoubleBuchholz,
        TiebreakerType.SonnebornBerger => p.SonnebornBerger,
        TiebreakerType.Berger => p.SonnebornBerger,
        TiebreakerType.DirectEncounter => p.DirectEncounterScore,
        TiebreakerType.NumberOfWins => p.Wins,
        TiebreakerType.Koya => p.Koya,
        TiebreakerType.Cumulative => p.Cumulative,
        TiebreakerType.AverageOpponent => p.AverageOpponentRating,
        TiebreakerType.PerformanceRating => p.PerformanceRating,
        TiebreakerType.FideWins => p.FideWins,
        TiebreakerType.GamesWonOtb => p.GamesWonOtb,
        TiebreakerType.BlackGamesPlayed => p.BlackGamesPlayed,
        TiebreakerType.BlackGamesWon => p.BlackGamesWon,
        TiebreakerType.RoundsElectedToPlay => p.RoundsElectedToPlay,
        TiebreakerType.AverageOpponentBuchholz => p.AverageOpponentBuchholz,
        TiebreakerType.ForeBuchholz => p.ForeBuchholz,
        TiebreakerType.PerfectPerformance => p.PerfectPerformance,
        TiebreakerType.AveragePerformanceOfOpponents => p.AveragePerformanceOfOpponents,
        TiebreakerType.AveragePerfectPerformanceOfOpponents => p.AveragePerfectPerformanceOfOpponents,
        TiebreakerType.StandardPoints => p.StandardPoints,
        TiebreakerType.TournamentPairingNumber => -p.StartingRank,
        _ => 0
    };
}
