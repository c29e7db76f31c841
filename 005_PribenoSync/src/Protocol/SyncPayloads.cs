using System;
using Pribeno.Core.Models;

namespace Pribeno.Sync.Protocol;

/// <summary>
/// Stable, lower-case wire encoding for <see cref="SyncRole"/>.
/// </summary>
public static class SyncRoleCodec
{
    /// <summary>Render a <see cref="SyncRole"/> to its lower-case wire label.</summary>
    public static string ToWire(SyncRole role) => role switch
    {
        SyncRole.Input => "input",
        _ => "display",
    };

    /// <summary>Decode a wire-level role label into the typed enum (case-insensitive).</summary>
    public static SyncRole Parse(string wire) =>
        string.Equals(wire, "input", StringComparison.OrdinalIgnoreCase)
            ? SyncRole.Input
            : SyncRole.Display;
}

/// <summary>
/// Lower-snake wire encoding for <see cref="Pribeno.Core.Models.GameResult"/>,
/// converted both ways on the C# side.
/// </summary>
public static class GameResultCodec
{
    /// <summary>Render to the lower-snake wire token.</summary>
    public static string ToWire(GameResult result) => result switch
    {
        GameResult.Ongoing => "ongoing",
        GameResult.WhiteWins => "white_wins",
        GameResult.BlackWins => "black_wins",
        GameResult.Draw => "draw",
        GameResult.WhiteWinsForfeit => "white_wins_forfeit",
        GameResult.BlackWinsForfeit => "black_wins_forfeit",
        GameResult.BothLoseForfeit => "both_lose_forfeit",
        GameResult.Bye => "bye",
        GameResult.HalfPointBye => "half_point_bye",
        _ => "ongoing",
    };

    /// <summary>Parse a wire token back to <see cref="GameResult"/>; false on an unrecognised spelling.</summary>
    public static bool TryParse(string wire, out GameResult result)
    {
        // Seeds the out value so every false return still leaves a defined result; callers must
        // check the bool, not the value.
        result = GameResult.Ongoing;
        // A null token returns false instead of throwing, so a missing field reads the same as an
        // unknown spelling.
        if (wire is null) return false;
        // Matching is exact and case-sensitive, unlike SyncRoleCodec.Parse; "Draw" or "DRAW" is
        // rejected.
        switch (wire)
        {
            // Each case must mirror a ToWire arm; adding a GameResult member without both sides
            // breaks the round trip.
            case "ongoing": result = GameResult.Ongoing; return true;
            case "white_wins": result = GameResult.WhiteWins; return true;
            case "black_wins": result = GameResult.BlackWins; return true;
            case "draw": result = GameResult.Draw; return true;
            case "white_wins_forfeit": result = GameResult.WhiteWinsForfeit; return true;
            case "black_wins_forfeit": result = GameResult.BlackWinsForfeit; return true;
            case "both_lose_forfeit": result = GameResult.BothLoseForfeit; return true;
            case "bye": result = GameResult.Bye; return true;
            case "half_point_bye": result = GameResult.HalfPointBye; return true;
            // ToWire turns unknown enum values into "ongoing", but parsing never guesses and
            // reports failure instead.
            default: return false;
        }
    }
}
