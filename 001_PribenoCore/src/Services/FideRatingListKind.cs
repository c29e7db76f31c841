/*
 * Explicit values 0 to 3 fix each list kind's number, including Combined.
 */
namespace Pribeno.Core.Services;

/// <summary>
/// FIDE monatliche Listenauflistung – Standard, Rapid oder Blitz.
/// </summary>
public enum FideRatingListKind
{
    Standard = 0,
    Rapid = 1,
    Blitz = 2,
    Combined = 3
}
