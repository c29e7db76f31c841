/*
 * Maps each GameResult to White's and Black's points, to a bye check and to a localized display
 * label. Both bye results score only through WhiteScore, since BlackScore returns 0 for them.
 * Ongoing and BothLoseForfeit give 0 to both colors.
 */
namespace Pribeno.Core.Models;

public static class GameResultExtensions
{
    public static double WhiteScore(this GameResult r) => r switch
    {
        GameResult.WhiteWins          => 1,
        GameResult.WhiteWinsForfeit   => 1,
        GameResult.Draw               => 0.5,
        GameResult.Bye                => 1,  // full-point bye
        GameResult.HalfPointBye       => 0.5,
        _                             => 0
    };

    public static bool IsByeResult(this GameResult r) =>
        r == GameResult.Bye || r == GameResult.HalfPointBye;

    /// <summary>
    /// Any value of 1.0 or more gives Bye, and anything lower gives HalfPointBye, including 0 or
    /// negatives: 1.5 gives Bye, 0.5 and 0 give HalfPointBye.
    /// </summary>
    public static GameResult ByeResultFor(this double byeValue) =>
        byeValue >= 1.0 ? GameResult.Bye : GameResult.HalfPointBye;

    public static double BlackScore(this GameResult r) => r switch
    {
        GameResult.BlackWins         => 1,
        GameResult.BlackWinsForfeit  => 1,
        GameResult.Draw              => 0.5,
        _                            => 0
    };

    /// <summary>
    /// Any result not listed here, such as Ongoing, gets the DashUnfinished label.
    /// </summary>
    public static string ToDisplayString(this GameResult r) => r switch
    {
        GameResult.WhiteWins        => App.T("WinWhite"),
        GameResult.BlackWins        => App.T("WinBlack"),
        GameResult.Draw             => App.T("Draw"),
        GameResult.Bye              => App.T("Bye"),
        GameResult.HalfPointBye     => App.T("HalfPointBye"),
        GameResult.WhiteWinsForfeit => App.T("WinWhiteForfeit"),
        GameResult.BlackWinsForfeit => App.T("WinBlackForfeit"),
        GameResult.BothLoseForfeit  => App.T("BothLoseForfeit"),
        _                           => App.T("DashUnfinished")
    };
}
