/*
 * Selects Dwz, Fide or Both; Dwz is 0, the default.
 */
namespace Pribeno.Core.Models;

public enum RatingSystem
{
    Dwz,
    Fide,
    Both
}
