/*
 * Four round verdicts; Match is first, so it is the default 0.
 */
namespace Pribeno.Core.Services;

public enum RoundVerdict
{
    Match,

    LegalDifferent,

    Flag,

    EngineFallback
}
