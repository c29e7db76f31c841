/*
 * Stores an imported tournament result as a brand-new tournament. It sets every key on the
 * tournament, its participants, their players, its rounds and its pairings back to zero and links
 * participants and rounds to the tournament object. It then adds the whole graph in a single
 * SaveChanges call and returns the tournament with its stored keys.
 */
using Pribeno.Core.Models;
using Pribeno.Core.Services;

namespace Pribeno.Data;

/// <summary>
/// Hilfsdienst für den TRF-Import: speichert ein in-memory erzeugtes
/// <see cref="TrfImportResult"/> als neues Turnier in der Datenbank.
/// </summary>
public static class TrfImportPersistence
{
    public static Tournament Save(AppDbContext db, TrfImportResult result)
    {
        var tournament = result.Tournament;
        // A zero int key lets Entity Framework treat the row as new and generate its key.
        tournament.Id = 0;
        tournament.TournamentPlayers = result.Players;

        foreach (var participant in result.Players)
        {
            participant.Id = 0;
            participant.TournamentId = 0;
            participant.Tournament = tournament;
            participant.PlayerId = 0;
            // Participants without a Player object skip the player reset.
            if (participant.Player != null) participant.Player.Id = 0;
        }

        foreach (var round in tournament.Rounds)
        {
            round.Id = 0;
            round.TournamentId = 0;
            round.Tournament = tournament;
            foreach (var pairing in round.Pairings)
            {
                pairing.Id = 0;
                pairing.RoundId = 0;
                // Participant IDs were reset above, so the imported player IDs no longer match any
                // participant and are cleared.
                pairing.WhitePlayerId = null;
                pairing.BlackPlayerId = null;
            }
        }

        db.Tournaments.Add(tournament);
        db.SaveChanges();
        return tournament;
    }
}
