using Pribeno.Core.Models;
using Pribeno.WPF.Localization;
using System.ComponentModel;

namespace Pribeno.WPF.Views;

// ──────────────────────────────────────────────────────────────────────────────
// ROW MODEL  (notifies when result changes)
// ──────────────────────────────────────────────────────────────────────────────
public class KoRow : INotifyPropertyChanged
{
    public int PairingId { get; }
    public int BoardNumber { get; }
    public string BoardLabel { get; }
    public bool IsBye { get; }
    public bool IsEditable { get; }

    public string WhiteDisplay { get; }
    public string BlackDisplay { get; }
    public string TieBreakInfo { get; }

    private GameResult _result;
    public GameResult Result
    {
        get => _result;
        set { _result = value; OnPropertyChanged(nameof(Result)); OnPropertyChanged(nameof(ResultTag)); }
    }

    // Tag string for XAML converter
    public string ResultTag => _result switch
    {
        GameResult.WhiteWins => "WhiteWins",
        GameResult.BlackWins => "BlackWins",
        GameResult.Draw => "Draw",
        _ => "Ongoing"
    };

    public KoRow(Pairing p, bool isEditable, int koMaxTieBreaks, string? boardLabel = null)
    {
        PairingId = p.Id;
        BoardNumber = p.BoardNumber;
        BoardLabel = boardLabel ?? p.BoardNumber.ToString();
        IsBye = p.IsBye;
        IsEditable = !p.IsBye && isEditable;
        WhiteDisplay = FormatPlayer(p.WhitePlayer);
        BlackDisplay = p.BlackPlayer != null ? FormatPlayer(p.BlackPlayer) : LocalizationManager.T("Common_Bye");
        TieBreakInfo = p.TieBreakCount > 0 ? string.Format(LocalizationManager.T("Ko_TieBreakFmt"), p.TieBreakCount, koMaxTieBreaks) : string.Empty;
        _result = p.Result;
    }

    private static string FormatPlayer(TournamentPlayer? tp)
    {
        if (tp == null) return "–";
        if (tp.RatingAtStart is > 0 and var r) return $"{tp.Player.FullName} ({r})";
        return tp.Player.FullName;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string n)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
