/*
 * Declares the basic tournament options: mode, scoring, time control, pairing method, category,
 * rating system, first-round colour and game result.
 */
namespace Pribeno.Core.Models;

public enum TournamentMode { Swiss, RoundRobin, Knockout }
public enum ScoreSystem { Standard, Football }
public enum TimeControl { Standard, Rapid, Blitz, Bullet, Custom }
public enum PairingMethod
{
    Dutch,
    Random,
    Serpentine,
    Manual,
    Burstein,
}
public enum TournamentCategory { Open, Youth, Women, Seniors, Veteran }
public enum RatingSystem { Dwz, Fide, Both }

public enum FirstRoundColorRule
{
    Random,
    White,
    Black
}

/// <summary>
/// Ongoing is the first member and has value 0, so default(GameResult) and any unset field of this
/// type read as Ongoing.
/// </summary>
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
    HalfPointBye
}
