/*
 * Names the possible verdicts for a round, including an engine fallback.
 */
namespace Pribeno.Core.Services;

public enum RoundVerdict
{
    Match,
    LegalDifferent,
    Flag,
    EngineFallback
}
