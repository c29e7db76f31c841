namespace Pribeno.WPF.Services;

/// <summary>
/// Tie-break constants for ComboBox ItemsSource (List&lt;string&gt;) mapping: the UI shows
/// <see cref="Labels"/>, saving maps the selection back via IndexOf to the stable constant.
/// </summary>
public static class TbIndex
{
    public const int BuchholzFull   = 0;
    public const int BuchholzCut1   = 1;
    public const int BuchholzCut2   = 2;
    public const int SonnebornBerger = 3;
    public const int DirectEncounter = 4;
    public const int NumberOfWins    = 5;
    public const int None            = -1;

    public static readonly string[] Labels =
    {
        "Buchholz (voll)",
        "Buchholz (Cut-1)",
        "Buchholz (Cut-2)",
        "Sonneborn-Berger",
        "Direkter Vergleich",
        "Anzahl Siege",
    };
}
