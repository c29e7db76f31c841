/*
 * Turns a Team into display-ready text for two views: TeamListItem builds a compact list entry
 * with localized labels, and TeamRow builds a standings row with a place given by the caller and
 * points as fixed-format strings.
 */
using System.Windows;
using System.Windows.Controls;
using Pribeno.Core.Models;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

public class TeamListItem
{
    public int TeamId { get; }
    public string Name { get; }
    public string MemberLabel { get; }
    public string PointsLabel { get; }
    public TeamListItem(Team t, int targetBoards)
    {
        TeamId = t.Id;
        // A null, empty or whitespace-only name shows the localized unnamed label, while TeamRow
        // keeps the raw name.
        Name = string.IsNullOrWhiteSpace(t.Name) ? Localization.LocalizationManager.T("Team_Unnamed") : t.Name;
        MemberLabel = string.Format(Localization.LocalizationManager.T("Team_MemberBoardsFmt"), t.Members.Count, targetBoards);
        // "0.#" drops a zero decimal, so BoardPoints 12 shows "12" and 12.5 shows "12.5"; match
        // points are rounded to whole numbers.
        PointsLabel = $"MP {t.MatchPoints:0}  ·  BP {t.BoardPoints:0.#}";
    }
}

public class TeamRow
{
    public int TeamId { get; }
    public int Place { get; }
    public string Name { get; }
    public string MatchPoints { get; }
    public string BoardPoints { get; }
    public string BerlinerPoints { get; }
    public int MemberCount { get; }
    public TeamRow(Team t, int place)
    {
        TeamId = t.Id;
        Place = place;
        Name = t.Name;
        MatchPoints = t.MatchPoints.ToString("0");
        // This always keeps one decimal, so 12 becomes "12.0".
        BoardPoints = t.BoardPoints.ToString("0.0");
        BerlinerPoints = t.BerlinerPoints.ToString("0.0");
        MemberCount = t.Members.Count;
    }
}
