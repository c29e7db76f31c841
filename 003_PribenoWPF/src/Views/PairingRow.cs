using Pribeno.Core.Models;
using Pribeno.WPF.Localization;
using System.ComponentModel;

namespace Pribeno.WPF.Views;

/// <summary>
/// Einzelne Paarung als bindbare Zeile für die Ergebnis-Eingabe.
///
/// NotifyPropertyChanged-fähig: Ergebnis-Selektion in der XAML-Source
/// kann hier live <see cref="ResultDisplay"/> aktualisieren, ohne dass
/// das gesamte List-Control neu aufgebaut wird.
///
/// Editierbarkeit ist runtime-gesteuert: Paarungen in nicht-aktiven
/// Runden (des ausgewählten Turniers) sind read-only; auf Freilosen
/// werden die Result-Buttons ausgeblendet, weil das Ergebnis
/// implizit ist.
/// </summary>
public class PairingRow : INotifyPropertyChanged
{
    private bool _isEditable;
    private GameResult _result;

    public int PairingId { get; }
    public int BoardNumber { get; }
    public int RoundNumber { get; }
    public bool IsBye { get; }

    /// <summary>True, wenn die Paarung zur aktuell "aktiven" Runde
    /// gehört und nicht abgeschlossen ist. Steuert Edit-Controls.</summary>
    public bool IsEditable
    {
        get => _isEditable;
        // ShowResultButtons depends on this value, so it is notified along with IsEditable.
        set
        {
            _isEditable = value;
            OnPropertyChanged(nameof(IsEditable));
            OnPropertyChanged(nameof(ShowResultButtons));
        }
    }

    /// <summary>
    /// The label is built on each read, so it follows the current localization but raises no change
    /// notification when the language switches.
    /// </summary>
    public string BoardLabel => string.Format(LocalizationManager.T("Pair_BoardLabelFmt"), BoardNumber);

    public string WhiteTitle { get; }
    public bool HasWhiteTitle { get; }
    public string WhiteName { get; }
    public string WhiteClubRating { get; }
    public string WhitePointsStr { get; }
    public string BlackTitle { get; }
    public bool HasBlackTitle { get; }
    public string BlackName { get; }
    public string BlackClubRating { get; }
    public string BlackPointsStr { get; }
    public string WhiteDisplay { get; }
    public string BlackDisplay { get; }

    /// <summary>
    /// The setter raises change notifications for every derived property, so bindings on tag,
    /// display text, button index and visibility refresh without rebuilding the list. A property
    /// that is computed from the result must be added here too.
    /// </summary>
    public GameResult Result
    {
        get => _result;
        set
        {
            _result = value;
            OnPropertyChanged(nameof(Result));
            OnPropertyChanged(nameof(ResultTag));
            OnPropertyChanged(nameof(ResultDisplay));
            OnPropertyChanged(nameof(IsFinished));
            OnPropertyChanged(nameof(IsOngoing));
            OnPropertyChanged(nameof(ShowResultButtons));
            OnPropertyChanged(nameof(ResultIndex));
        }
    }

    /// <summary>
    /// Index in der 6-Radio-Button-UI:
    /// Ongoing=0, WhiteWins=1, Draw=2, BlackWins=3,
    /// WhiteWinsForfeit=4, BlackWinsForfeit=5.
    /// </summary>
    public int ResultIndex => _result switch
    {
        GameResult.WhiteWins => 1,
        GameResult.Draw => 2,
        GameResult.BlackWins => 3,
        GameResult.WhiteWinsForfeit => 4,
        GameResult.BlackWinsForfeit => 5,
        _ => 0,
    };

    /// <summary>
    /// Byes are never counted as finished even when they carry a result, so IsOngoing stays true
    /// for ByeFull and ByeHalf.
    /// </summary>
    public bool IsFinished => _result != GameResult.Ongoing && !_result.IsByeResult();
    public bool IsOngoing => !IsFinished;

    /// <summary>True wenn in der UI Ergebnis-Buttons angezeigt werden
    /// sollen. Freilose + nicht-editierbare Paarungen: False.</summary>
    public bool ShowResultButtons => IsEditable && !IsBye;

    /// <summary>Nur die Ergebnis-Notation (z.B. "½ — ½"). Die Buttons
    /// rendern ihren eigenen Text; der zentrale Label zeigt das
    /// aktuell etablierte Ergebnis.</summary>
    public string ResultDisplay => _result switch
    {
        GameResult.WhiteWins => "1 — 0",
        GameResult.BlackWins => "0 — 1",
        GameResult.Draw => "½ — ½",
        GameResult.WhiteWinsForfeit => "+ — −",
        GameResult.BlackWinsForfeit => "− — +",
        GameResult.Bye => LocalizationManager.T("Common_Bye"),
        GameResult.HalfPointBye => LocalizationManager.T("Pair_HalfBye"),
        _ => "* — *",
    };

    /// <summary>
    /// Only the five decided outcomes get their own tag; byes fall through to "Ongoing", unlike
    /// ResultDisplay, which names them.
    /// </summary>
    public string ResultTag => _result switch
    {
        GameResult.WhiteWins => "WhiteWins",
        GameResult.BlackWins => "BlackWins",
        GameResult.Draw => "Draw",
        GameResult.WhiteWinsForfeit => "WhiteWinsForfeit",
        GameResult.BlackWinsForfeit => "BlackWinsForfeit",
        _ => "Ongoing",
    };

    public PairingRow(Pairing pairing, int roundNumber, bool isEditable)
    {
        PairingId = pairing.Id;
        BoardNumber = pairing.BoardNumber;
        RoundNumber = roundNumber;
        // The backing field is set directly, so no change events fire during construction.
        _isEditable = isEditable;
        // A pairing counts as a bye only when the black side is empty; the white side is never
        // checked for this.
        IsBye = pairing.BlackPlayer is null;
        _result = pairing.Result;

        var white = pairing.WhitePlayer;
        WhiteTitle = white?.Player.Title ?? "";
        HasWhiteTitle = !string.IsNullOrWhiteSpace(WhiteTitle);
        // An empty white side shows as "–" rather than the bye label used for black.
        WhiteName = white is not null ? FormatName(white.Player) : "–";
        WhiteClubRating = BuildClubRating(white?.Player.Club, white?.RatingAtStart);
        WhitePointsStr = white is not null ? FormatPoints(white.Points) : "";
        WhiteDisplay = white is null
            ? "–"
            : $"{FormatName(white.Player)} ({white.RatingAtStart})";

        var black = pairing.BlackPlayer;
        BlackTitle = black?.Player.Title ?? "";
        HasBlackTitle = !string.IsNullOrWhiteSpace(BlackTitle);
        BlackName = black is not null ? FormatName(black.Player) : LocalizationManager.T("Common_Bye");
        BlackClubRating = BuildClubRating(black?.Player.Club, black?.RatingAtStart);
        BlackPointsStr = black is not null ? FormatPoints(black.Points) : "";
        BlackDisplay = black is null
            ? LocalizationManager.T("Common_Bye")
            : $"{FormatName(black.Player)} ({black.RatingAtStart})";
    }

    /// <summary>
    /// A blank first or last name drops the comma, so a single-name player shows just that name.
    /// </summary>
    private static string FormatName(Player p)
    {
        if (string.IsNullOrWhiteSpace(p.FirstName)) return p.LastName;
        if (string.IsNullOrWhiteSpace(p.LastName)) return p.FirstName;
        return $"{p.LastName}, {p.FirstName}";
    }

    /// <summary>
    /// The rating argument is never used; only a club name that is not blank is returned, otherwise
    /// an empty string.
    /// </summary>
    private static string BuildClubRating(string? club, int? rating)
    {
        // Wenn der Verein vorhanden ist, zeigen wir nur den Verein
        if (!string.IsNullOrWhiteSpace(club))
        {
            return club;
        }
        
        // Fallback: Leerer String, wenn kein Verein vorhanden ist
        // (Elo wird bereits in WhiteDisplay/BlackDisplay angezeigt)
        return "";
    }

    /// <summary>
    /// Points are treated as whole or half values: a fractional part of 0.4 or more shows as "½"
    /// after the truncated integer (3.5 → "3½"). Anything smaller is rounded (3.2 → "3"); negative
    /// values give a negative remainder and always take the rounding branch.
    /// </summary>
    private static string FormatPoints(double points)
        => points % 1 >= 0.4
            ? $"{(int)points}½"
            : ((int)Math.Round(points)).ToString();

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
