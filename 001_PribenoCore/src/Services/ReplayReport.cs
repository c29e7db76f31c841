namespace Pribeno.Core.Services;

/// <summary>
/// Ergebnis eines Replay-Laufs.
/// </summary>
public sealed record ReplayReport(string TournamentName, int RoundsCompared, int Matches,
    int LegalDifferent, int Flags, IReadOnlyList<RoundComparison> Rounds)
{
    /// <summary>Replay gilt bestanden, wenn keine Flag gesetzt ist.</summary>
    public bool Passed => Flags == 0;

    /// <summary>
    /// Flag is singular regardless of count; each round follows on its own indented line as
    /// "R&lt;number&gt;: &lt;verdict&gt;".
    /// </summary>
    public string Summary() => $"{TournamentName}: {Matches} identisch, {LegalDifferent} legal abweichend, {Flags} Flag" +
                               $" — {(Passed ? "BESTANDEN" : "NICHT bestanden")}\n" +
                               string.Join("\n", Rounds.Select(c => $"  R{c.RoundNumber}: {c.Verdict}"));
}
