/*
 * Lists game outcomes; Ongoing is first, so it is the default 0.
 */
namespace Pribeno.Core.Models;

public enum GameResult
{
    Ongoing,
    WhiteWins,
    BlackWins,
    Draw,
    WhiteWinsForfeit,
    BlackWinsForfeit,
    BothLoseForfeit,
    Bye,
    HalfPointBye,
}
