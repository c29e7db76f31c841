namespace Pribeno.Core.Fide;

/// <summary>
/// Scoring descriptor: points per outcome symbol. Symbols without an entry use the default value.
/// </summary>
public sealed class TrfScoringSystem
{
    public Dictionary<char, double> Points = new();

    /// <summary>Points per outcome symbol; unknown symbols are zero.</summary>
    public double Get(char symbol)
    {
        if (Points.TryGetValue(char.ToUpperInvariant(symbol), out var points))
            return points;

        return char.ToUpperInvariant(symbol) switch
        {
            'W' => 1,
            'D' => 0.5,
            'L' => 0,
            'A' => 0,
            'P' => Get('W'),
            'X' => Get('D'),
            _ => 0
        };
    }
}

/// <summary>
/// Team scoring descriptor: points per symbol. Symbols without an entry use the default value.
/// </summary>
public sealed class TrfTeamScoring
{
    public Dictionary<string, double> Points = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Accepted symbols (match, game, board points) in the order they are written.</summary>
    public const string Keys = "MP GP BP";

    /// <summary>
    /// Keys are matched case-insensitively; unknown symbols score 0.
    /// </summary>
    public double Get(string symbol) =>
        Points.TryGetValue(symbol, out var points) ? points : symbol.ToUpperInvariant() switch
        {
            "2" => 2,
            "1" => 1,
            _ => 0
        };
}

/// <summary>
/// Team data: name, pairing number, player numbers and results.
/// </summary>
public sealed class TrfTeam
{
    public string Name = "";
    public string Nickname = "";
    public int PairingNumber;
    public int StrengthFactor;
    public List<int> PlayerIds = new();
    public double MatchPoints;
    public double GamePoints;
    public int Rank;
    public bool FromLegacy013;
}

/// <summary>
/// Acceleration entry: match points, game points, first/last round and first/last player number.
/// </summary>
public sealed class TrfAcceleration
{
    public double MatchPoints;
    public double GamePoints;
    public int FirstRound;
    public int LastRound;
    public int FirstId;
    public int LastId;
}
