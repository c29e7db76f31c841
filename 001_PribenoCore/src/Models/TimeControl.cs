/*
 * Lists time controls; Standard, first and 0, is the default.
 */
namespace Pribeno.Core.Models;

public enum TimeControl
{
    Standard,
    Rapid,
    Blitz,
    Bullet,
    Custom
}
