/*
 * Checks a tournament's data before a DWZ report export and describes the input it checks.
 * Validate takes the games and players from DwzReportWriter's CollectGames and CollectPlayers,
 * then runs every check in turn. Failed checks land in the Errors or Warnings list of one
 * DwzReportValidation, so a single call reports all problems at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Pribeno.Core.Models;

namespace Pribeno.Export.Dsb;

public static class DwzReportValidator
{
    /// <summary>
    /// Each issue carries a kind plus a detail string: a count, a fixed label, or a comma-joined
    /// list of player names.
    /// </summary>
    public static DwzReportValidation Validate(DwzReportInput input)
    {
        var validation = new DwzReportValidation();
        var tournament = input.Tournament;
        var games = DwzReportWriter.CollectGames(input);
        var players = DwzReportWriter.CollectPlayers(input, games);

        if (string.IsNullOrWhiteSpace(tournament.Name))
            validation.Errors.Add(new DwzReportIssue(DwzReportIssueKind.MissingName, "Turnier-Metadaten"));
        if (string.IsNullOrWhiteSpace(tournament.Location))
            validation.Errors.Add(new DwzReportIssue(DwzReportIssueKind.MissingLocation, "Turnier-Metadaten"));

        if (games.Count == 0)
            validation.Errors.Add(new DwzReportIssue(DwzReportIssueKind.NoGames, "Turnier-Metadaten"));

        // The games guard means an empty tournament gets only NoGames. For example, with 0 games
        // and 0 players, NoGames is added but TooFewPlayers is not.
        if (players.Count < 2 && games.Count > 0)
            validation.Errors.Add(new DwzReportIssue(DwzReportIssueKind.TooFewPlayers, players.Count.ToString(CultureInfo.InvariantCulture)));

        var ongoingCount = games.Count(g => g.IsPending);
        if (ongoingCount > 0)
            validation.Errors.Add(new DwzReportIssue(DwzReportIssueKind.OngoingGames, ongoingCount.ToString(CultureInfo.InvariantCulture)));

        // A null or non-positive birth year counts as missing. The Trim drops a dangling separator
        // when one name part is empty, so "Meyer" with an empty first name becomes "Meyer, " and
        // then "Meyer".
        var missingYear = players
            .Where(p => (p.Player.BirthYear ?? 0) <= 0)
            .Select(p => (p.Player.LastName + ", " + p.Player.FirstName).Trim(',', ' '))
            .ToList();
        if (missingYear.Count > 0)
            validation.Errors.Add(new DwzReportIssue(DwzReportIssueKind.MissingBirthYear, string.Join(", ", missingYear)));

        var missingDsbData = players
            .Where(p => string.IsNullOrWhiteSpace(p.Player.Vkz) ||
                        string.IsNullOrWhiteSpace(p.Player.MemberNo) ||
                        string.IsNullOrWhiteSpace(p.Player.DwzId))
            .Select(p => (p.Player.LastName + ", " + p.Player.FirstName).Trim(',', ' '))
            .ToList();
        if (missingDsbData.Count > 0)
            validation.Warnings.Add(new DwzReportIssue(DwzReportIssueKind.MissingDsbData, string.Join(", ", missingDsbData)));

        var missingFide = players
            .Where(p =>
            {
                // Players without a positive FIDE rating are skipped. A rated player is flagged
                // when FideId is null, non-numeric like "abc", or "0".
                if (p.Player.FideRating is not (> 0)) return false;
                return !long.TryParse(p.Player.FideId, out var id) || id <= 0;
            })
            .Select(p => (p.Player.LastName + ", " + p.Player.FirstName).Trim(',', ' '))
            .ToList();
        if (missingFide.Count > 0)
            validation.Warnings.Add(new DwzReportIssue(DwzReportIssueKind.FideRatingWithoutId, string.Join(", ", missingFide)));

        // A blank Vkz is skipped here because the DSB-data warning above already covers it.
        // Otherwise the trimmed value must be exactly five digits or uppercase letters, so "1234a"
        // and "123" both fail.
        var invalidVkz = players
            .Where(p => p.Player.Vkz is { } v && v.Trim().Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(v.Trim(), @"^[0-9A-Z]{5}$"))
            .Select(p => (p.Player.LastName + ", " + p.Player.FirstName).Trim(',', ' '))
            .ToList();
        if (invalidVkz.Count > 0)
            validation.Warnings.Add(new DwzReportIssue(DwzReportIssueKind.InvalidVkz, string.Join(", ", invalidVkz)));

        return validation;
    }
}

/// <summary>
/// Holds the input handed to both Validate and the writer's collectors; Tournament, Players and
/// Rounds must be set at initialisation.
/// </summary>
public sealed class DwzReportInput
{
    public required Tournament Tournament { get; init; }
    public required List<TournamentPlayer> Players { get; init; }
    public required List<Round> Rounds { get; init; }
    public List<TeamMatchRecord> TeamMatches { get; init; } = [];
    public string System { get; init; } = "11";
    public string? Sender { get; init; }
    public DateTime? CreationUtc { get; init; }
    public Guid? FileUuid { get; init; }
}
