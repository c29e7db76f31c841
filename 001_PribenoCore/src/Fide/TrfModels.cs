/*
 * Plain data holders for a parsed tournament report: TrfTournament owns the players with their
 * per-round results, the teams, accelerations, forbidden pairings, bye records and the optional
 * scoring tables. The two scoring classes turn a result symbol into points. Each uses an explicit
 * table entry when one exists and otherwise falls back to built-in defaults.
 */
namespace Pribeno.Core.Fide;
public sealed class TrfScoringSystem
{
    public Dictionary<char, double> Points = new Dictionary<char, double>();

    public double Get(char symbol)
    {
        // The symbol is upper-cased before the lookup, so an entry stored under a lowercase key is
        // never found. With an empty table, 'w' falls through to the defaults and gives 1.0.
        if (Points.TryGetValue(char.ToUpperInvariant(symbol), out var p))
            return p;
        switch (char.ToUpperInvariant(symbol))
        {
            case 'W': return 1.0;
            case 'D': return 0.5;
            case 'L': return 0.0;
            case 'A': return 0.0;
            // P and X go back through Get, so an override of W or D also applies to them. If
            // Points['W'] is 3, then 'P' is worth 3 as well.
            case 'P': return Get('W');
            case 'X': return Get('D');
            default: return 0.0;
        }
    }
}

public sealed class TrfTeamScoring
{
    public Dictionary<string, double> Points = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The table lookup ignores case through the dictionary comparer. Symbols not in the table are
    /// upper-cased and compared with two fc.gt strings, which give 2.0 and 1.0; anything else
    /// scores 0.0.
    /// </summary>
    public double Get(string symbol) => Points.TryGetValue(symbol, out var p) ? p
        : symbol.ToUpperInvariant() switch { var s when s == fc.gt.bG() => 2.0, var s when s == fc.gt.bg() => 1.0, _ => 0.0 };
}

public sealed class TrfTeam
{
    public string Name = fc.gt.BH();
    public string Nickname = fc.gt.BH();
    public int PairingNumber;
    public int StrengthFactor;
    public double MatchPoints;
    public double GamePoints;
    public int Rank;
    public bool FromLegacy013;
    public List<int> PlayerIds = new List<int>();
}
public sealed class TrfAcceleration
{
    public double MatchPoints;
    public double GamePoints;
    public int FirstRound;
    public int LastRound;
    public int FirstId;
    public int LastId;
}
public sealed class TrfForbiddenPairing
{
    public int FirstRound;
    public int LastRound;
    public List<int> Ids = new List<int>();
}
public sealed class TrfByeRecord
{
    public char Type;
    public int RoundNumber;
    public List<int> Ids = new List<int>();
}
public sealed class TrfNationalRating
{
    public int StartNo;
    public int Rating;
    public string Federation = fc.gt.BH();
    public string Classification = fc.gt.BH();
    public string Name = fc.gt.BH();
    public string Origin = fc.gt.BH();
    public string Number = fc.gt.BH();
}

public sealed class TrfTournament
{
    public string Name = fc.gt.BH();
    public string City;
    public string Federation = fc.gt.dW();
    public DateTime? StartDate;
    public DateTime? EndDate;
    public int NumberOfPlayers;
    public int RatedPlayers;
    public int NumberOfTeams;
    public string TypeDescription = fc.gt.bq();
    public string Arbiter;
    public string TimeControlText;
    public int TotalRounds;
    /// <summary>
    /// The default is lowercase 'w'.
    /// </summary>
    public char FirstRoundColorOfRankOne = 'w';
    public List<TrfPlayer> Players = new List<TrfPlayer>();
    public List<string> TieBreaks202 = new List<string>();
    public List<string> TieBreaks212 = new List<string>();
    public string PairingController;
    public string TournamentTypeCode;
    public string EncodedTimeControl;
    public string StartingRankMethod;
    public List<TrfTeam> Teams = new List<TrfTeam>();
    /// <summary>
    /// Unlike the list fields, ScoringSystem and TeamScoring stay null unless they are assigned, so
    /// check them before calling Get.
    /// </summary>
    public TrfScoringSystem ScoringSystem;
    public TrfTeamScoring TeamScoring;
    public List<TrfAcceleration> AcceleratedRounds = new List<TrfAcceleration>();
    public List<TrfForbiddenPairing> ForbiddenPairings = new List<TrfForbiddenPairing>();
    public List<TrfByeRecord> ByeRecords = new List<TrfByeRecord>();
    public string BoardColourSequence;
}
public sealed class TrfPlayer
{
    public int StartNo;
    public int Rating;
    public string Title = fc.gt.BH();
    public string Name = fc.gt.BH();
    public double Points;
    public int Rank;
    public char Sex = ' ';
    public string Federation = fc.gt.BH();
    public string FideId = fc.gt.BH();
    public string BirthDate = fc.gt.BH();
    public List<TrfRound> Rounds = new List<TrfRound>();
}

/// <summary>
/// Holds one round: the opponent's start number, plus the colour and result codes as single
/// characters.
/// </summary>
public readonly record struct TrfRound(int OpponentStartNo, char Color, char Result);
