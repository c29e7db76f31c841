/*
 * Holds a standings report: a list of per-player issues plus two lists of tie-break names, where
 * the report passes only when no issue was recorded.
 */
using System.Collections.Generic;
using Pribeno.Core.Engines;

namespace Pribeno.Core.Fide;

public sealed record StandingsIssue(int StartNo, string Code, string Message);

public sealed class StandingsReport
{
    public List<StandingsIssue> Issues { get; } = new();
    public List<string> AppliedTieBreaks { get; } = new();
    public List<string> UnsupportedTieBreaks { get; } = new();
    /// <summary>
    /// Only Issues decides the result, so entries in UnsupportedTieBreaks alone still leave Passed
    /// true.
    /// </summary>
    public bool Passed => Issues.Count == 0;
}
