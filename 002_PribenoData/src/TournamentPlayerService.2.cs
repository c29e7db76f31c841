using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;

namespace Pribeno.Data;

/// <summary>Ergebnis eines Add-Gegen-Check. <see cref="Allowed"/> = true → Hinzufügen erlauben.</summary>
public sealed record AddGateResult(bool Allowed, string? ErrorKey, string? UserMessage)
{
    /// <summary>
    /// A single shared instance can be reused because records are immutable.
    /// </summary>
    public static readonly AddGateResult Ok = new(true, null, null);
}

/// <summary>
/// This service decides whether players may be added under the current license edition. It does not
/// insert any players itself.
/// </summary>
public sealed class TournamentPlayerService
{
    private readonly AppDbContext _db;
    private readonly LicenseService _license;

    /// <param name="db">EF Core-Kontext.</param>
    /// <param name="license">
    /// LicenseService-Instanz. Optional — ohne Uebergabe wird <see cref="LicenseService.Instance"/>
    /// verwendet; Tests können eine Fake-Instanz mit künstlichen Limits/ReadOnly-Modus reinreichen.
    /// </param>
    public TournamentPlayerService(AppDbContext db, LicenseService? license = null)
    {
        _db = db;
        // Without an injected instance, the process-wide LicenseService.Instance is used.
        _license = license ?? LicenseService.Instance;
    }

    /// <summary>
    /// Anzahl der aktiven (nicht zurückgezogenen) Spieler im Turnier.
    /// Zurückgezogene Spieler zählen nicht im Sinne der Edition-Limits.
    /// </summary>
    public int CountActivePlayers(int tournamentId) =>
        _db.TournamentPlayers.Count(tp => tp.TournamentId == tournamentId && !tp.IsWithdrawn);

    /// <summary>
    /// Prüft, ob zusätzliche Spieler (<paramref name="addCount"/>) in das angegebene Turnier
    /// aufgenommen werden dürfen, bestimmt durch den aktuellen Edition-Status und Restriktionen.
    /// </summary>
    /// <param name="tournamentId">Identifier des betroffenen Turniers.</param>
    /// <param name="addCount">Anzahl der hinzufügenden Spieler (Standard ist 1).</param>
    /// <returns>Ein Ergebnis, das angibt, ob der Vorgang gestattet ist.</returns>
    public AddGateResult CheckCanAdd(int tournamentId, int addCount = 1)
    {
        // Schreibgeschützt (Read-Only-Modus)?
        if (_license.IsReadOnlyMode)
            return new AddGateResult(false, "READONLY_MODE",
                "Dieses Turnier ist schreibgeschützt (Read-Only-Modus).\n\n" +
                "Es enthält mehr Teilnehmer, als die aktuelle Edition erlaubt. " +
                "Mit einer Vereins- oder Profi-Lizenz lässt es sich wieder bearbeiten.");

        // A limit of int.MaxValue means the edition has no limit; the check below is skipped.
        int limit = _license.MaxPlayersPerTournament;
        if (limit == int.MaxValue) return AddGateResult.Ok;

        // Withdrawn players do not count toward the limit. For example, with 20 active players,
        // addCount 1 and a limit of 20, 21 > 20 means the add is refused. A zero or negative
        // addCount is never refused here.
        if (CountActivePlayers(tournamentId) + addCount > limit)
            return new AddGateResult(false, "LIMIT_EXCEEDED",
                $"Die Free-Edition erlaubt maximal {limit} Teilnehmer pro Turnier.\n\n" +
                "Mit der Vereins-Edition (89 €) sind unbegrenzt viele Teilnehmer möglich.");

        // Reaching this point means the total after adding stays at or below the limit.
        return AddGateResult.Ok;
    }
}
