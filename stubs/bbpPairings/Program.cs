// Stand-in for the bbpPairings program, which no registry serves. It answers the one call that
// Pribeno's BbpRunner.Pair makes, "--dutch <trf> -p <out>": it reads the player cards and their
// round history from the TRF that BbpPairingEngine writes (TrfWriteMode.PairingInput, with the
// XXR round count and the XXC first-round colour), pairs the next round with Pribeno.Core's own
// DutchPairingEngine and writes the pairs file: the pair count, then "<white> <black>" per line,
// "<player> 0" for a bye. Exit codes as BbpResult lists them: 1 no valid pairing (a rematch or a
// second bye would be needed), 2 bad arguments, 3 I/O error, 5 unsupported system (--burstein).
using System.Globalization;
using System.Text;
using Pribeno.Core.Engines;
using Pribeno.Core.Models;

if (args.Length != 4 || args[0] is not ("--dutch" or "--burstein") || args[2] != "-p")
{
    Console.Error.WriteLine("usage: bbpPairings --dutch <trf> -p <out>");
    return 2;
}
if (args[0] == "--burstein")
{
    Console.Error.WriteLine("The Burstein system is not supported.");
    return 5;
}

var players = new List<TournamentPlayer>();
var roundCounts = new Dictionary<int, int>();
int totalRounds = 0;
var firstColor = FirstRoundColorRule.White;
try
{
    foreach (var line in File.ReadAllLines(args[1], Encoding.Latin1))
    {
        if (line.StartsWith("XXR ")) totalRounds = int.Parse(line[4..].Trim(), CultureInfo.InvariantCulture);
        else if (line.StartsWith("XXC ")) firstColor = line[4..].Trim() == "black1" ? FirstRoundColorRule.Black : FirstRoundColorRule.White;
        else if (line.StartsWith("001 ")) players.Add(ReadCard(line, roundCounts));
    }
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
{
    Console.Error.WriteLine($"Cannot read {args[1]}: {ex.Message}");
    return 3;
}

// Every card holds the rounds played so far; a card with an entry for the next round already
// (an absence) sits that round out.
int played = roundCounts.Count == 0 ? 0 : roundCounts.Values.Min();
foreach (var p in players) p.IsAbsent = roundCounts[p.Id] > played;
int nextRound = played + 1;
if (totalRounds > 0 && nextRound > totalRounds)
{
    Console.Error.WriteLine($"All {totalRounds} rounds are paired.");
    return 1;
}

var pairings = new DutchPairingEngine().GenerateRound(players, 0, nextRound, firstColor);

// The Dutch engine relaxes the rules when it has to; bbpPairings does not: a rematch or a second
// bye means there is no valid pairing.
foreach (var p in pairings)
{
    if (p.BlackPlayer is null ? p.WhitePlayer.ReceivedBye : p.WhitePlayer.GetOpponentIds().Contains(p.BlackPlayer.Id))
    {
        Console.Error.WriteLine(p.BlackPlayer is null
            ? $"No valid pairing: player {p.WhitePlayer.Id} would get a second bye."
            : $"No valid pairing: players {p.WhitePlayer.Id} and {p.BlackPlayer.Id} have met before.");
        return 1;
    }
}

var output = new StringBuilder().Append(pairings.Count).Append('\n');
foreach (var p in pairings)
    output.Append(p.WhitePlayer.Id).Append(' ').Append(p.BlackPlayer?.Id ?? 0).Append('\n');
try
{
    File.WriteAllText(args[3], output.ToString());
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
{
    Console.Error.WriteLine($"Cannot write {args[3]}: {ex.Message}");
    return 3;
}
return 0;

// A player card: start number in columns 5-8, rating 49-52, points 81-84, then one 10-column
// entry per round from column 92 (opponent, colour, result).
static TournamentPlayer ReadCard(string line, Dictionary<int, int> roundCounts)
{
    string Field(int col, int len) => col > line.Length ? "" : line.Substring(col - 1, Math.Min(len, line.Length - col + 1)).Trim();

    int startNo = int.Parse(Field(5, 4), CultureInfo.InvariantCulture);
    var rating = Field(49, 4);
    var points = Field(81, 4);
    var player = new TournamentPlayer
    {
        Id = startNo,
        StartingRank = startNo,
        RatingAtStart = rating.Length > 0 ? int.Parse(rating, CultureInfo.InvariantCulture) : 0,
        Points = points.Length > 0 ? double.Parse(points, CultureInfo.InvariantCulture) : 0,
        Player = new Player { LastName = Field(15, 33) }
    };
    int rounds = 0;
    for (int col = 92; col + 7 <= line.Length; col += 10, rounds++)
    {
        int opponent = int.Parse(Field(col, 4), CultureInfo.InvariantCulture);
        char result = line[col + 6];
        if (opponent > 0)
        {
            player.AddOpponent(opponent);
            player.ColorHistory += char.ToUpperInvariant(line[col + 4]);
        }
        else if (result is 'U' or 'F' or 'H')
        {
            player.ReceivedBye = true;
        }
    }
    roundCounts[startNo] = rounds;
    return player;
}
