/*
 * Names the FIDE rating lists: standard, rapid, blitz, or combined.
 */
namespace Pribeno.Core.Services;

public enum FideRatingListKind
{
    Standard,
    Rapid,
    Blitz,
    Combined
}
