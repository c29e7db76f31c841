using Pribeno.Core.Models;
using Pribeno.Core.Services;

namespace Pribeno.WPF.Views;

public class RatingResultRow
{
    public int Place { get; }
    public TournamentPlayer TournamentPlayer { get; }
    public string RatingBeforeDisplay { get; }
    public string ActualScoreDisplay { get; }
    public string ExpectedScoreDisplay { get; }
    public string RatingChangeDisplay { get; }
    public string RatingAfterDisplay { get; }
    public string? Note { get; }
    public int? RatingChange { get; }

    public RatingResultRow(RatingResult r, int place)
    {
        Place              = place;
        TournamentPlayer   = r.TournamentPlayer;
        RatingBeforeDisplay= r.RatingBeforeDisplay;
        ActualScoreDisplay = r.ActualScore.ToString("0.0");
        ExpectedScoreDisplay = r.ExpectedScoreDisplay;
        RatingChangeDisplay  = r.RatingChangeDisplay;
        RatingAfterDisplay   = r.RatingAfterDisplay;
        Note               = r.Note;
        RatingChange       = r.RatingChange;
    }
}
