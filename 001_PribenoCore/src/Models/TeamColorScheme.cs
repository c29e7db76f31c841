/*
 * Explicit values 0 to 2 fix each colour rule's number whatever the order.
 */
namespace Pribeno.Core.Models;

/// <summary>
/// Farbregel fuer Mannschaftsmatches.
/// </summary>
public enum TeamColorScheme
{
    HomeWhiteOnBoard1 = 0,
    AlternatePerRound = 1,
    AwayWhiteOnBoard1 = 2
}
