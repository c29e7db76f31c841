/*
 * Counts a tournament's non-withdrawn participants, finds which of a given set of participant IDs
 * already appear on either side of a pairing in that tournament, and decides whether more
 * participants may be added under the current license. CheckCanAdd checks the read-only flag
 * first, then the per-tournament maximum, and queries the active count through CountActivePlayers
 * only when a real limit applies. Every refusal carries an error key and a user message in an
 * AddGateResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;

namespace Pribeno.Data;

/// <summary>
/// Hilfsdienst für Turnierteilnehmer. Kapselt den Free-Edition-Teilnehmerlimit-Check,
/// damit jeder Aufruf-Pfad dasselbe prüft.
/// </summary>
public sealed class TournamentPlayerService
{
    private readonly AppDbContext _db;
    private readonly LicenseService _license;

    public TournamentPlayerService(AppDbContext db, LicenseService? license = null)
    {
        _db = db;
        // When no license service is passed, the shared LicenseService.Instance is used.
        _license = license ?? LicenseService.Instance;
    }

    /// <summary>Aktive (nicht zurückgezogene) Teilnehmer im Turnier.</summary>
    public int CountActivePlayers(int tournamentId)
        => _db.TournamentPlayers.Count(tp => tp.TournamentId == tournamentId && !tp.IsWithdrawn);

    /// <summary>
    /// IDs der TournamentPlayer (aus der übergebenen Menge), die bereits in mindestens
    /// einer Partie des Turniers vorkommen.
    /// </summary>
    public HashSet<int> GetPlayerIdsWithGames(int tournamentId, IReadOnlyCollection<int> tournamentPlayerIds)
    {
        // An empty input returns an empty set without touching the database.
        if (tournamentPlayerIds.Count == 0) return new HashSet<int>();
        var ids = tournamentPlayerIds.ToList();
        var pairings = _db.Pairings.Where(p => p.Round.TournamentId == tournamentId
            && ((p.WhitePlayerId != null && ids.Contains(p.WhitePlayerId.Value))
             || (p.BlackPlayerId != null && ids.Contains(p.BlackPlayerId.Value))));
        // A pairing can match on only one side, so after loading both IDs the other side is
        // filtered again; with ids {5}, a pairing of 5 against 9 yields only 5.
        return pairings
            .Select(p => new { p.WhitePlayerId, p.BlackPlayerId })
            .ToList()
            .SelectMany(p => new[] { p.WhitePlayerId, p.BlackPlayerId })
            .Where(id => id.HasValue && ids.Contains(id.Value))
            .Select(id => id!.Value)
            .ToHashSet();
    }

    /// <summary>
    /// Prüft, ob das Turnier noch einen weiteren Teilnehmer aufnehmen darf.
    /// Im Read-Only-Modus wird immer verweigert. In der Free-Edition greift das
    /// Limit von <see cref="LicenseService.MaxPlayersPerTournament"/>.
    /// </summary>
    public AddGateResult CheckCanAdd(int tournamentId, int addCount = 1)
    {
        if (_license.IsReadOnlyMode)
        {
            // Read-only mode refuses every add, whatever the count or addCount.
            return new AddGateResult(false, "READONLY_MODE",
                "Dieses Turnier ist schreibgeschützt (Read-Only-Modus).\n\n" +
                "Es enthält mehr Teilnehmer, als die aktuelle Edition erlaubt. " +
                "Mit einer Vereins- oder Profi-Lizenz lässt es sich wieder bearbeiten.");
        }

        var max = _license.MaxPlayersPerTournament;
        // int.MaxValue marks an unlimited edition, so the count query is skipped.
        if (max == int.MaxValue) return AddGateResult.Ok;

        // Withdrawn participants do not count; with max 20, 19 active and addCount 2, 19 + 2 = 21
        // > 20 is refused, while addCount 1 is allowed.
        if (CountActivePlayers(tournamentId) + addCount > max)
        {
            return new AddGateResult(false, "LIMIT_EXCEEDED",
                $"Die Free-Edition erlaubt maximal {max} Teilnehmer pro Turnier.\n\n" +
                "Mit der Vereins-Edition (89 €) sind unbegrenzt viele Teilnehmer möglich.");
        }

        return AddGateResult.Ok;
    }
}

/// <summary>Ergebnis einer <see cref="TournamentPlayerService.CheckCanAdd"/>-Prüfung.</summary>
public sealed record AddGateResult(bool Allowed, string? ErrorKey, string? UserMessage)
{
    /// <summary>
    /// A single shared success instance; being a record, it compares equal to any other (true,
    /// null, null) result.
    /// </summary>
    public static readonly AddGateResult Ok = new(true, null, null);
}
