/*
 * Saves an imported tournament as new rows. It clears the keys and foreign keys on the tournament,
 * its players, rounds and pairings, and points players and rounds back at the tournament object.
 * It then adds the root and saves once.
 */
using Pribeno.Core.Services;
using Pribeno.Core.Models;

namespace Pribeno.Data;

public static class TrfImportPersistence
{
    public static Tournament Save(AppDbContext db, TrfImportResult result)
    {
        var t = result.Tournament;
        // With zeroed keys, Add treats these entities as new, so the store generates their keys.
        t.Id = 0;

        foreach (var tp in result.Players)
        {
            tp.Id = 0;
            tp.TournamentId = 0;
            tp.Tournament = t;
            tp.PlayerId = 0;
            if (tp.Player != null)
                tp.Player.Id = 0;
        }
        t.TournamentPlayers = result.Players;

        foreach (var r in t.Rounds)
        {
            r.Id = 0;
            r.TournamentId = 0;
            r.Tournament = t;
            foreach (var pr in r.Pairings)
            {
                pr.Id = 0;
                pr.RoundId = 0;
                pr.WhitePlayerId = null;
                pr.BlackPlayerId = null;
            }
        }

        // Adding the root also tracks the graph reachable from it, and the single SaveChanges
        // writes it together.
        db.Tournaments.Add(t);
        db.SaveChanges();
        return t;
    }
}
