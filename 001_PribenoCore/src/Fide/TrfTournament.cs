using System;
using System.Collections.Generic;

namespace Pribeno.Core.Fide;

/// <summary>Forbidden-pairing pre-assignment.</summary>
public sealed class TrfForbiddenPairing
{
    /// <summary>First round the restriction applies in (1-based).</summary>
    public int FirstRound;

    /// <summary>Last round the restriction applies in.</summary>
    public int LastRound;

    /// <summary>Start-Nos of the players concerned.</summary>
    public List<int> Ids = new();
}

/// <summary>Bye pre-assignment.</summary>
public sealed class TrfByeRecord
{
    /// <summary>Bye type code.</summary>
    public char Type;

    /// <summary>Round (1-based).</summary>
    public int RoundNumber;

    /// <summary>Start-Nos that took the bye.</summary>
    public List<int> Ids = new();
}

/// <summary>A player's national-rating line.</summary>
public sealed class TrfNationalRating
{
    /// <summary>Player start number.</summary>
    public int StartNo;

    /// <summary>National rating.</summary>
    public int Rating;

    /// <summary>National federation.</summary>
    public string Federation = "";

    /// <summary>Rating classification.</summary>
    public string Classification = "";

    /// <summary>Player name.</summary>
    public string Name = "";

    /// <summary>Origin / home place.</summary>
    public string Origin = "";

    /// <summary>National number.</summary>
    public string Number = "";
}

/// <summary>FIDE TRF tournament section (the writable model).</summary>
public sealed class TrfTournament
{
    /// <summary>Tournament name.</summary>
    public string Name = "";

    /// <summary>City.</summary>
    public string? City;

    /// <summary>Tournament federation.</summary>
    public string Federation = "";

    /// <summary>Start date.</summary>
    public DateTime? StartDate;

    /// <summary>End date.</summary>
    public DateTime? EndDate;

    /// <summary>Number of players.</summary>
    public int NumberOfPlayers;

    /// <summary>Number of rated players.</summary>
    public int RatedPlayers;

    /// <summary>Number of teams.</summary>
    public int NumberOfTeams;

    /// <summary>Type description text.</summary>
    public string TypeDescription = "";

    /// <summary>Arbiter.</summary>
    public string? Arbiter;

    /// <summary>Time control as text.</summary>
    public string? TimeControlText;

    /// <summary>Total rounds.</summary>
    public int TotalRounds;

    /// <summary>Pairing software.</summary>
    public string? PairingController;

    /// <summary>Tournament type code.</summary>
    public string? TournamentTypeCode;

    /// <summary>Encoded time control.</summary>
    public string? EncodedTimeControl;

    /// <summary>Starting rank criterion.</summary>
    public string? StartingRankMethod;

    /// <summary>Scoring system.</summary>
    public TrfScoringSystem ScoringSystem;

    /// <summary>Team scoring system.</summary>
    public TrfTeamScoring TeamScoring;

    /// <summary>Board colour sequence in team pairings.</summary>
    public string? BoardColourSequence;

    /// <summary>Colour of the player ranked 1 in round 1.</summary>
    public char FirstRoundColorOfRankOne = 'w';

    /// <summary>Players in start-number order.</summary>
    public List<TrfPlayer> Players = new();

    /// <summary>Configured tiebreak IDs (202 line).</summary>
    public List<string> TieBreaks202 = new();

    /// <summary>Tiebreak IDs (212 line).</summary>
    public List<string> TieBreaks212 = new();

    /// <summary>Team composition: start-Nos per team.</summary>
    public List<TrfTeam> Teams = new();

    /// <summary>Accelerated-pairing rounds.</summary>
    public List<TrfAcceleration> AcceleratedRounds = new();

    /// <summary>Forbidden pairings.</summary>
    public List<TrfForbiddenPairing> ForbiddenPairings = new();

    /// <summary>Bye pre-assignments.</summary>
    public List<TrfByeRecord> ByeRecords = new();
}

/// <summary>One player in a TRF tournament.</summary>
public sealed class TrfPlayer
{
    /// <summary>Program start number.</summary>
    public int StartNo;

    /// <summary>Sex (blank when unknown).</summary>
    public char Sex = ' ';

    /// <summary>FIDE title (GM, IM, WGM, WIM, FM, WFM, CM, WCM).</summary>
    public string Title = "";

    /// <summary>Name (last name before first name).</summary>
    public string Name = "";

    /// <summary>Federation code.</summary>
    public string Federation = "";

    /// <summary>FIDE ID.</summary>
    public string FideId = "";

    /// <summary>Birthdate; empty = unknown.</summary>
    public string BirthDate = "";

    /// <summary>Rating at start.</summary>
    public int Rating;

    /// <summary>Points gained during the tournament.</summary>
    public double Points;

    /// <summary>Own standing position.</summary>
    public int Rank;

    /// <summary>Per-round records (empty marker for unplayed/bye rounds).</summary>
    public List<TrfRound> Rounds = new();
}

/// <summary>One round record of a player.</summary>
/// <param name="OpponentStartNo">Opponent's number; 0 for bye/unplayed.</param>
/// <param name="Color">w, b, or '-' when none (bye, unplayed).</param>
/// <param name="Result">1, 0, =, +, -, U, H, Z.</param>
public readonly record struct TrfRound(int OpponentStartNo, char Color, char Result);
