/*
 * Row models that adapt tournament players, team members and board results for pickers, rosters
 * and match result entry. The selectable rows raise PropertyChanged for IsSelected only when the
 * value really changes, which keeps bound check boxes in sync without redundant notifications.
 * MatchBoardRow converts between a stored GameResult and an index into a fixed list of score
 * strings. The first figure of each string belongs to White, so the same home result is shown
 * differently depending on which colour home played.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.WPF.Services;

namespace Pribeno.WPF.Views;

public class PickerRow : INotifyPropertyChanged
{
    public int TournamentPlayerId { get; }
    public string PlayerName { get; }
    public string ClubName { get; }
    public string Rating { get; }
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returning on an unchanged value keeps bindings from getting a notification for an
            // assignment that changes nothing.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;

    public PickerRow(TournamentPlayer tp)
    {
        TournamentPlayerId = tp.Id;
        // Without a Player the name shows a dash and the club is empty; without a starting rating
        // the rating shows a dash.
        PlayerName = tp.Player?.FullName ?? "–";
        ClubName = tp.Player?.Club ?? "";
        Rating = tp.RatingAtStart?.ToString() ?? "–";
    }
}

public class ClubPickerRow
{
    public string ClubKey { get; set; } = "";
    public string ClubName { get; set; } = "";
    public int PlayerCount { get; set; }
    public ClubPickerRow() { }
}

public class MemberRow : INotifyPropertyChanged
{
    public int TeamMemberId { get; set; }
    public int BoardOrder { get; set; }
    public string PlayerName { get; set; } = "";
    public string ClubName { get; set; } = "";
    public string Rating { get; set; } = "";
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;

    public MemberRow(TeamMember m)
    {
        TeamMemberId = m.Id;
        BoardOrder = m.BoardOrder;
        // Each link from member to tournament player to player may be null, and any gap falls back
        // to the same placeholders that PickerRow uses.
        PlayerName = m.TournamentPlayer?.Player?.FullName ?? "–";
        ClubName = m.TournamentPlayer?.Player?.Club ?? "";
        Rating = m.TournamentPlayer?.RatingAtStart?.ToString() ?? "–";
    }
}

public class RosterRow
{
    public string TeamName { get; }
    public int BoardOrder { get; }
    public string PlayerName { get; }
    public string Rating { get; }
    /// <summary>
    /// The team name is passed in by the caller rather than read from the member.
    /// </summary>
    public RosterRow(string teamName, TeamMember m)
    {
        TeamName = teamName;
        BoardOrder = m.BoardOrder;
        PlayerName = m.TournamentPlayer?.Player?.FullName ?? "–";
        Rating = m.TournamentPlayer?.RatingAtStart?.ToString() ?? "–";
    }
}

/// <summary>Eine Brettzeile für die Ergebniseingabe eines Mannschaftskampfs.</summary>
public class MatchBoardRow : INotifyPropertyChanged
{
    public int Board { get; }
    public string HomeName { get; }
    public string HomeRating { get; }
    public string AwayRating { get; }
    public string AwayName { get; }

    // Speicher-Referenzen
    internal BoardResultEntry Entry { get; }
    internal TeamMatchRecord Record { get; }
    internal List<BoardResultEntry> AllEntries { get; }

    /// <summary>
    /// Index 0 is the unset placeholder, and indices 1 to 5 read White's score first. This is why
    /// ToIndex and ToGameResult swap 1 with 2 and 4 with 5 depending on HomeIsWhite.
    /// </summary>
    internal static readonly string[] ResultOptions =
        { "* — *", "1 : 0", "0 : 1", "½ : ½", "+ : −", "− : +" };

    private int _resultIndex;
    public int ResultIndex
    {
        get => _resultIndex;
        set
        {
            if (_resultIndex == value) return;
            _resultIndex = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ResultIndex)));
        }
    }
    /// <summary>
    /// This reads the backing field, so it follows the current index, which must stay within 0 to
    /// 5.
    /// </summary>
    public string ResultText => ResultOptions[_resultIndex];

    public event PropertyChangedEventHandler? PropertyChanged;

    public MatchBoardRow(BoardResultEntry entry, TeamMatchRecord record,
        List<BoardResultEntry> allEntries,
        string homeName, string homeRating,
        string awayName, string awayRating)
    {
        Entry = entry;
        Record = record;
        AllEntries = allEntries;
        Board = entry.Board;
        HomeName = homeName;
        HomeRating = homeRating;
        AwayRating = awayRating;
        AwayName = awayName;
        // The initial index is written to the field directly, so no change event fires during
        // construction.
        _resultIndex = ToIndex(entry);
    }

    /// <summary>
    /// Example: a home win with home playing Black means Black won, so the row shows index 2, "0 :
    /// 1". A draw ignores colour, and Unknown or any other result maps to 0.
    /// </summary>
    internal static int ToIndex(BoardResultEntry b) => b.Result switch
    {
        GameResult.HomeWin  => b.HomeIsWhite ? 1 : 2,
        GameResult.AwayWin  => b.HomeIsWhite ? 2 : 1,
        GameResult.Draw     => 3,
        GameResult.FullHome => b.HomeIsWhite ? 4 : 5,
        GameResult.FullAway => b.HomeIsWhite ? 5 : 4,
        _ => 0
    };

    /// <summary>
    /// This is the inverse of ToIndex for the same HomeIsWhite, so a round trip returns the
    /// original value for the five decided results. Index 0 or any out-of-range value yields
    /// Unknown. Example: index 1 with home playing Black gives AwayWin.
    /// </summary>
    internal static GameResult ToGameResult(int index, bool homeIsWhite) => index switch
    {
        1 => homeIsWhite ? GameResult.HomeWin  : GameResult.AwayWin,
        2 => homeIsWhite ? GameResult.AwayWin  : GameResult.HomeWin,
        3 => GameResult.Draw,
        4 => homeIsWhite ? GameResult.FullHome : GameResult.FullAway,
        5 => homeIsWhite ? GameResult.FullAway : GameResult.FullHome,
        _ => GameResult.Unknown
    };
}
