/*
 * Chooses the first-round colour; Random is 0 and therefore the default.
 */
namespace Pribeno.Core.Models;

public enum FirstRoundColorRule
{
    Random = 0,
    White = 1,
    Black = 2,
}
