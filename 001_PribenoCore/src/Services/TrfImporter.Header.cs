/*
 * Holds the tournament-level data gathered from a TRF import in public mutable fields, pairing
 * scalar settings with lists of teams, accelerated rounds, forbidden pairings, byes and national
 * ratings.
 */
using System;
using System.Collections.Generic;
using Pribeno.Core.Fide;
using Pribeno.Core.Models;

namespace Pribeno.Core.Services;

public sealed class TrfHeader
{
    public string Name;
    public string City;
    public string Federation;
    public string Arbiter;
    /// <summary>
    /// Nullable, so an absent date stays null instead of a default DateTime.
    /// </summary>
    public DateTime? StartDate;
    public DateTime? EndDate;
    public int DeclaredPlayers;
    public int NumberOfRounds;
    public bool Accelerated;
    /// <summary>
    /// Stays White unless something else is assigned.
    /// </summary>
    public FirstRoundColorRule FirstRoundColor = FirstRoundColorRule.White;
    public int DeclaredTeams;
    public string PairingController;
    /// <summary>
    /// Lists start empty, so they can be enumerated without a null check unless a caller assigns
    /// null.
    /// </summary>
    public List<string> TieBreaks = [];
    public string TournamentTypeCode;
    public bool TieBreaksDefineStandings;
    public string EncodedTimeControl;
    public string StartingRankMethod;
    public TrfScoringSystem ScoringSystem;
    public TrfTeamScoring TeamScoring;
    public string BoardColourSequence;
    public List<TrfTeam> Teams = [];
    public List<TrfAcceleration> AcceleratedRounds = [];
    public List<TrfForbiddenPairing> ForbiddenPairings = [];
    public List<TrfByeRecord> ByeRecords = [];
    public List<TrfNationalRating> NationalRatings = [];
}
