namespace Pribeno.Core.Fide;

/// <summary>Tie-break acronyms of the TRF 212 line that the round trip treats specially.</summary>
public static class TieBreakIds
{
    /// <summary>Points: always the first criterion of the 212 line.</summary>
    public const string Points = "PTS";
}
