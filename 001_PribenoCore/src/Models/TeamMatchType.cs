namespace Pribeno.Core.Models;

/// <summary>
/// Kind of a team match, stored as <see cref="TeamMatchRecord.MatchType"/>; 0 is a standard match.
/// </summary>
public enum TeamMatchType
{
    Normal = 0,
    TopBoardStichkampf = 1,
    TopNBoardsStichkampf = 2,
    LosersFinal = TeamMatchRecord.MatchTypeThirdPlace
}
