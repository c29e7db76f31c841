/*
 * Builds one round's pairings from the given players: it ranks those still playing, gives a bye to
 * the lowest-ranked when the count is odd, then pairs the top remaining player with the bottom
 * one, working inward, with colors alternating by board.
 */
using System.Collections.Generic;
using System.Linq;
using Pribeno.Core.Models;

namespace Pribeno.Core.Engines
{
    public class SerpentinePairingEngine
    {
        public List<Pairing> GenerateRound(List<TournamentPlayer> players, int roundId, int roundNumber)
        {
            // Ranking order is points, then rating with a missing rating counted as 0, then lower
            // starting rank first.
            List<TournamentPlayer> activePlayers = players
                .Where(c => !c.IsWithdrawn && !c.IsAbsent)
                .OrderByDescending(c => c.Points)
                .ThenByDescending(c => c.RatingAtStart ?? 0)
                .ThenBy(c => c.StartingRank)
                .ToList();

            List<Pairing> pairings = new List<Pairing>();
            int boardNumber = 1;

            // Handle Bye if odd number of players
            if (activePlayers.Count % 2 == 1)
            {
                // The bye goes to the lowest-ranked player and takes board 1, with no black
                // player.
                TournamentPlayer byePlayer = activePlayers[activePlayers.Count - 1];
                activePlayers.RemoveAt(activePlayers.Count - 1);

                pairings.Add(new Pairing
                {
                    RoundId = roundId,
                    BoardNumber = boardNumber++,
                    WhitePlayerId = byePlayer.Id,
                    WhitePlayer = byePlayer,
                    BlackPlayerId = null,
                    Result = GameResult.Bye
                });
            }

            int half = activePlayers.Count / 2;
            for (int i = 0; i < half; i++)
            {
                TournamentPlayer higher = activePlayers[i];
                TournamentPlayer lower = activePlayers[activePlayers.Count - 1 - i];

                // Odd boards give the higher player white; with a bye, games start at board 2, so
                // five players put ranks 1 and 4 on board 2 with rank 4 as white.
                bool whiteIsHigher = boardNumber % 2 == 1;

                TournamentPlayer white = whiteIsHigher ? higher : lower;
                TournamentPlayer black = whiteIsHigher ? lower : higher;

                pairings.Add(new Pairing
                {
                    RoundId = roundId,
                    BoardNumber = boardNumber++,
                    WhitePlayerId = white.Id,
                    WhitePlayer = white,
                    BlackPlayerId = black.Id,
                    BlackPlayer = black,
                    Result = GameResult.Ongoing
                });
            }

            return pairings;
        }
    }
}
