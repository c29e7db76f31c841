namespace Pribeno.Core.Services;

/// <summary>
/// Abgleich der gespeicherten (offiziellen) Paarungen einer Runde gegen die im
/// Replay neu erzeugten.
/// </summary>
public sealed record RoundComparison(int RoundNumber, RoundVerdict Verdict,
    IReadOnlyList<(int White, int Black)> Official,
    IReadOnlyList<(int White, int Black)> Generated,
    IReadOnlyList<string>? LegalityViolations,
    string? Explanation);
