
/*
 * Names the kinds of issue a DWZ report can have, such as missing player data.
 */
namespace Pribeno.Export.Dsb
{
    public enum DwzReportIssueKind
    {
        TooFewPlayers,
        NoGames,
        OngoingGames,
        MissingLocation,
        MissingName,
        MissingBirthYear,
        MissingDsbData,
        FideRatingWithoutId,
        InvalidVkz,
    }
}
