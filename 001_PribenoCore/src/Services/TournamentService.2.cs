/*
 * Runs a tournament's round lifecycle: it generates rounds with the pairing engine picked by mode
 * and pairing method, records results into each player's points and color history, and builds
 * standings. GenerateNextRound checks tournament state and licensing before it advances
 * CurrentRound, while GenerateAllRRRounds sets TotalRounds and CurrentRound in one go. SaveResult
 * either adds to the running totals or hands off to RecalculateScoresAndColors, which rebuilds
 * them from zero. GetStandings sorts on tiebreaker values already stored on each player. It then
 * reorders tied groups by their games against each other when direct encounter is selected.
 */
using Pribeno.Core.Engines;
using Pribeno.Core.Fide;
using Pribeno.Core.Licensing;
using Pribeno.Core.Models;
using Pribeno.Core.Tiebreakers;

namespace Pribeno.Core.Services;

/// <summary>
/// Tournament service – zentrale Klasse für Turnierlogik.
/// Orchestriert Paarungs-Engines, Wertungen und Tiebreakers.
/// </summary>
public class TournamentService
{
    /// <summary>
    /// The engines are created once per service instance and reused for every call, so all rounds
    /// of one service share the same engine objects.
    /// </summary>
    private readonly BbpPairingEngine _bbpEngine = new();
    private readonly RoundRobinPairingEngine _roundRobinEngine = new();
    private readonly RandomPairingEngine _randomEngine = new();
    private readonly SerpentinePairingEngine _serpentineEngine = new();

    // ═══════════════════════════════════════════
    //  Runden-Generierung
    // ═══════════════════════════════════════════

    /// <summary>
    ///     Generiert die nächste Runde für ein Turnier.
    ///     Unterstützt BBP (Burstein/Dutch), Serpentine, Random, RoundRobin und Manual.
    /// </summary>
    /// <param name="allowRematch">
    ///     Wenn true, werden Paarungen zugelassen, die bereits in einer früheren Runde stattfanden.
    /// </param>
    public Round GenerateNextRound(Tournament tournament, List<TournamentPlayer> players, bool allowRematch = false)
    {
        // The guards run in this order: finished tournament, no round left, then open games in the
        // current round.
        if (tournament.IsFinished)
            throw new InvalidOperationException(Strings.TRN_Generation_AlreadyFinished);
        if (tournament.CurrentRound >= tournament.TotalRounds)
            throw new InvalidOperationException(Strings.TRN_Generation_NoNextRound);

        // Before the first round, CurrentRound is 0 and no round carries that number, so
        // existingRound is null and the check passes. With CurrentRound 3 and round 3 still
        // incomplete, the method throws and the message names round 3.
        var existingRound = tournament.Rounds.FirstOrDefault(r => r.RoundNumber == tournament.CurrentRound);
        if (existingRound is { IsComplete: false })
            throw new InvalidOperationException(
                string.Format(Strings.TRN_Generation_OpenGamesExist, tournament.CurrentRound));

        // The license check comes before any state change, so a violation leaves CurrentRound
        // unchanged.
        EnsureMethodLicensed(tournament);
        var nextRoundNum = tournament.CurrentRound + 1;

        var round = new Round
        {
            TournamentId = tournament.Id,
            RoundNumber = nextRoundNum,
            Date = DateTime.Today
        };

        // Paarungen nach Turniermodus erstellen
        List<Pairing> pairings;

        // Round robin ignores PairingMethod entirely; the schedule depends only on the players,
        // the round number and the double flag.
        if (tournament.Mode == TournamentMode.RoundRobin)
        {
            pairings = _roundRobinEngine.GenerateRound(players, 0, nextRoundNum, tournament.IsDoubleRoundRobin);
        }
        else
        {
            // The default arm uses Dutch for every method not listed. Manual gives an empty
            // pairing list, yet the round is still created and CurrentRound still advances.
            pairings = tournament.PairingMethod switch
            {
                PairingMethod.Random => _randomEngine.GenerateRound(players, 0),
                PairingMethod.Serpentine => _serpentineEngine.GenerateRound(players, 0, nextRoundNum),
                PairingMethod.Manual => new List<Pairing>(), // manuelle Paarung ohne Auslosung
                PairingMethod.Burstein => _bbpEngine.GenerateRound(players, 0, nextRoundNum,
                    tournament.FirstRoundColor, tournament.TotalRounds, tournament.Rounds, BbpSystem.Burstein,
                    allowRematch),
                _ => _bbpEngine.GenerateRound(players, 0, nextRoundNum,
                    tournament.FirstRoundColor, tournament.TotalRounds, tournament.Rounds, BbpSystem.Dutch,
                    allowRematch)
            };
        }

        // Bye results produced by an engine are replaced here, so the tournament's bye value wins
        // over whatever the engine set.
        ApplyByeValue(pairings, tournament.ByeValue);

        round.Pairings = pairings;
        // The round is returned but not added to tournament.Rounds. The caller has to store it so
        // that the open-games check in the next call can find it.
        tournament.CurrentRound = nextRoundNum;
        return round;
    }

    /// <summary>
    ///     Prueft, ob die fuer den aktuellen Turniermodus bzw. die gewaehlte Paarungsmethode
    ///     erforderlichen Features freigeschaltet sind und wirft andernfalls eine
    ///     <see cref="LicenseViolationException"/>.
    /// </summary>
    private static void EnsureMethodLicensed(Tournament tournament)
    {
        var license = LicenseService.Instance;

        // A single round robin needs no feature; only the double variant is checked.
        if (tournament.Mode == TournamentMode.RoundRobin)
        {
            if (tournament.IsDoubleRoundRobin && !license.IsFeatureEnabled(Feature.DoubleRoundRobin))
                throw new LicenseViolationException(Feature.DoubleRoundRobin, LicenseViolationReason.NotLicensed);
            return;
        }

        // Random and Dutch need no feature, and any method not matched here falls through without
        // throwing.
        switch (tournament.PairingMethod)
        {
            case PairingMethod.Serpentine when !license.IsFeatureEnabled(Feature.Serpentine):
                throw new LicenseViolationException(Feature.Serpentine, LicenseViolationReason.NotLicensed);
            case PairingMethod.Burstein when !license.IsFeatureEnabled(Feature.BursteinPairing):
                throw new LicenseViolationException(Feature.BursteinPairing, LicenseViolationReason.NotLicensed);
            case PairingMethod.Manual when !license.IsFeatureEnabled(Feature.ManualPairing):
                throw new LicenseViolationException(Feature.ManualPairing, LicenseViolationReason.NotLicensed);
        }
    }

    /// <summary>
    ///     Setzt bei allen Paarungen mit Freilos-Ergebnis das Ergebnis auf den im Turnier
    ///     eingestellten Punktwert fuer Freilose.
    /// </summary>
    public static void ApplyByeValue(IEnumerable<Pairing> pairings, double byeValue)
    {
        // The bye value is turned into a result once. Only pairings already holding a bye result
        // are overwritten; played games stay as they are.
        var byeResult = byeValue.ByeResultFor();
        foreach (var pairing in pairings)
            if (pairing.Result.IsByeResult())
                pairing.Result = byeResult;
    }

    // ═══════════════════════════════════════════
    //  Round Robin
    // ═══════════════════════════════════════════

    /// <summary>
    ///     Generiert ALLE Runden eines Round Robin auf einmal (Berger-Tabelle).
    ///     Gibt die Runden mit vollständigen Paarungen zurück.
    /// </summary>
    public List<Round> GenerateAllRRRounds(Tournament tournament, List<TournamentPlayer> players)
    {
        if (tournament.IsFinished)
            throw new InvalidOperationException(Strings.TRN_Generation_AlreadyFinished);

        // TotalRounds is overwritten with the count derived from the number of players, whatever
        // value it held before.
        var totalRounds =
            RoundRobinPairingEngine.RequiredRounds(players.Count, tournament.IsDoubleRoundRobin);
        tournament.TotalRounds = totalRounds;

        var result = new List<Round>();

        // Each round is built on its own from its number, so round r does not depend on results of
        // earlier rounds.
        for (var r = 1; r <= totalRounds; r++)
        {
            var round = new Round
            {
                TournamentId = tournament.Id,
                RoundNumber = r,
                Date = DateTime.Today,
                Pairings = _roundRobinEngine.GenerateRound(players, 0, r, tournament.IsDoubleRoundRobin)
            };
            ApplyByeValue(round.Pairings, tournament.ByeValue);
            result.Add(round);
        }

        // Because CurrentRound now equals TotalRounds, a later GenerateNextRound call throws the
        // no-next-round error.
        tournament.CurrentRound = totalRounds; // Für RR sind alle Runden bereits vorhanden
        return result;
    }

    // ═══════════════════════════════════════════
    //  Ergebnis speichern
    // ═══════════════════════════════════════════

    /// <summary>
    ///     Speichert ein Ergebnis für eine Paarung.
    ///     Werden alle Runden übergeben, werden Punkte und Farbhistorien vollständig neu berechnet,
    ///     andernfalls wird das Ergebnis zu den bisherigen Ständen addiert.
    /// </summary>
    public void SaveResult(Pairing pairing, GameResult result, List<TournamentPlayer> players,
        List<Round>? allRounds = null)
    {
        // The result is stored before either branch, so the full rebuild already sees the new
        // value.
        pairing.Result = result;

        if (allRounds != null)
        {
            // Stateless: Kompletten Stand aus allen Ergebnislisten bedingungslos neu aufbauen
            RecalculateScoresAndColors(players, allRounds);
            return;
        }

        // ToDictionary throws if two players share an Id.
        var dict = players.ToDictionary(p => p.Id);

        // Points are only added here. Changing a result that was already counted therefore needs
        // the allRounds path, which starts again from zero.
        if (pairing.WhitePlayerId is int wId && dict.TryGetValue(wId, out var wp))
        {
            wp.Points += result.WhiteScore();
            // A bye puts the player on the white side without adding "W", so the color history
            // lists only games actually played.
            if (!pairing.IsBye) wp.ColorHistory += "W";
        }

        if (pairing.BlackPlayerId is int bId && dict.TryGetValue(bId, out var bp))
        {
            bp.Points += result.BlackScore();
            bp.ColorHistory += "B";
        }

        // The bye flag is set only for the white side, which is where the bye player sits.
        if (result.IsByeResult())
            if (pairing.WhitePlayerId is int wId2 && dict.TryGetValue(wId2, out var byWp))
                byWp.ReceivedBye = true;
    }

    /// <summary>
    ///     Baut alle Punktestände und Farbhistorien kumulativ aus der bestehenden Turnierhistorie neu auf.
    ///     Bedingungslos: Basiswert ist immer 0, damit Korrekturen bereits gezählte Partien überschreiben
    ///     und niemals zu negativen Punkten führen.
    /// </summary>
    public void RecalculateScoresAndColors(List<TournamentPlayer> players, List<Round> allRounds)
    {
        // Every player is reset to zero points, an empty color history and no bye before the
        // replay. Corrections therefore replace earlier totals instead of stacking on them.
        var dict = players.ToDictionary(p => p.Id);

        foreach (var p in players)
        {
            p.Points = 0;
            p.ColorHistory = string.Empty;
            p.ReceivedBye = false;
        }

        // Rounds are replayed by round number, so color strings come out in playing order even if
        // rounds are stored as 3, 1, 2.
        foreach (var round in allRounds.OrderBy(r => r.RoundNumber))
        foreach (var pairing in round.Pairings)
            if (pairing.Result != GameResult.None)
            {
                if (pairing.WhitePlayerId is int wId && dict.TryGetValue(wId, out var wp))
                {
                    wp.Points += pairing.Result.WhiteScore();
                    if (!pairing.IsBye) wp.ColorHistory += "W";
                    if (pairing.Result.IsByeResult()) wp.ReceivedBye = true;
                }

                if (pairing.BlackPlayerId is int bId && dict.TryGetValue(bId, out var bp))
                {
                    bp.Points += pairing.Result.BlackScore();
                    bp.ColorHistory += "B";
                }
            }
    }

    // ═══════════════════════════════════════════
    //  Wertungen & Opponents
    // ═══════════════════════════════════════════

    /// <summary>Berechnet alle Tiebreaker für ein Turnier neu.</summary>
    public void RecalculateTiebreakers(Tournament tournament, List<TournamentPlayer> players)
    {
        // Only complete rounds are passed on, so a round with open games does not affect
        // tiebreakers.
        var completedRounds = tournament.Rounds.Where(r => r.IsComplete).ToList();
        TiebreakerCalculator.Recalculate(players, completedRounds, tournament.TiebreakUnplayedMode,
            tournament.TotalRounds);
    }

    /// <summary>Aktualisiert die Opponent-Historien aller Spieler.</summary>
    public void UpdateOpponentHistory(List<Pairing> pairings, List<TournamentPlayer> players)
    {
        var playerDict = players.ToDictionary(p => p.Id);

        // Byes and pairings with a missing side are skipped. Each played pairing records the
        // opponent on both sides.
        foreach (var pairing in pairings.Where(p => !p.IsBye))
        {
            if (pairing.WhitePlayerId == null || pairing.BlackPlayerId == null) continue;

            if (playerDict.TryGetValue(pairing.WhitePlayerId.Value, out var white))
                white.AddOpponent(pairing.BlackPlayerId.Value);

            if (playerDict.TryGetValue(pairing.BlackPlayerId.Value, out var black))
                black.AddOpponent(pairing.WhitePlayerId.Value);
        }
    }

    /// <summary>Gibt die Standings (sortiert nach Punkten und allen gewählten Tiebreakern, inkl. Direktem Vergleich) zurück.</summary>
    public List<TournamentPlayer> GetStandings(Tournament tournament, List<TournamentPlayer> players)
    {
        // A null tiebreaker list is treated as empty, which leaves points and starting rank as the
        // only sort keys.
        var activeTiebreakers = tournament.Tiebreakers ?? new List<TiebreakerType>();
        // Direct encounter is removed from the sort keys because it is applied afterwards, per
        // tied group.
        var sortingTiebreakers = activeTiebreakers.Where(x => x != TiebreakerType.DirectEncounter).ToList();
        var useDirectEncounter = activeTiebreakers.Contains(TiebreakerType.DirectEncounter);
        var completedRounds = tournament.Rounds.Where(r => r.IsComplete).ToList();

        // Withdrawn players do not appear in the standings at all.
        var primary = players.Where(p => !p.IsWithdrawn).OrderByDescending(p => p.Points);
        // Tiebreakers apply in list order as successive sort keys. Each pass of the loop captures
        // its own tb, so every key reads its own tiebreaker.
        foreach (var tb in sortingTiebreakers) primary = primary.ThenByDescending(p => GetTiebreakerValue(p, tb));

        // Starting rank ascending is the last key, so players still tied keep a fixed order.
        var ordered = primary.ThenBy(p => p.StartingRank).ToList();

        // With no completed rounds there are no games to compare, so the sorted list is returned
        // as is.
        if (!useDirectEncounter || completedRounds.Count == 0)
            return ordered;

        return ApplyDirectEncounter(ordered, sortingTiebreakers, completedRounds);
    }

    /// <summary>
    ///     Persönlicher direkter Vergleich: Jede Gruppe gleichplatzierter Spieler (gleiche Punkte und gleiche
    ///     Sortier-Wertungen) wird, sofern der direkte Vergleich anwendbar ist, nach den Punkten aus den
    ///     Partien innerhalb der Gruppe und danach nach Startrang neu geordnet.
    /// </summary>
    private List<TournamentPlayer> ApplyDirectEncounter(
        List<TournamentPlayer> ordered,
        List<TiebreakerType> sortingTiebreakers,
        List<Round> completedRounds)
    {
        var result = new List<TournamentPlayer>(ordered.Count);
        var index = 0;

        while (index < ordered.Count)
        {
            // Gleichstand-Gruppe vollständig extrahieren (gleicher Punkt-Wert UND alle Sortier-Werte gleich)
            var j = index + 1;
            // Tied players are adjacent because ordered was sorted by the same keys that
            // SameTiebreakerGroup compares. With points 5, 4, 4, 4, 3 and no sorting tiebreakers,
            // the run from index 1 to 3 forms a group of three.
            while (j < ordered.Count && SameTiebreakerGroup(ordered[index],
                       ordered[j], sortingTiebreakers)) j++;

            var count = j - index;
            // A player with no tie is copied over unchanged, and its DirectEncounterScore is left
            // as it was.
            if (count <= 1)
            {
                result.Add(ordered[index]);
                index = j;
                continue;
            }

            var sub = ordered.GetRange(index, count);
            var groupIds = sub.Select(p => p.Id).ToList();

            // When direct encounter does not apply to the group, every member gets a score of 0.
            // The group then keeps its starting-rank order from the earlier sort.
            var dienst = TiebreakerCalculator.IsDirectEncounterApplicable(groupIds, completedRounds);
            foreach (var p in sub)
                p.DirectEncounterScore = dienst
                    ? TiebreakerCalculator.CalcDirectEncounter(p.Id, groupIds, completedRounds)
                    : 0;

            // Inside the group, points from games between its members come first and starting rank
            // breaks any remaining tie.
            if (dienst)
                sub = sub.OrderByDescending(p => p.DirectEncounterScore)
                    .ThenBy(p => p.StartingRank)
                    .ToList();

            result.AddRange(sub);
            index = j;
        }

        return result;
    }

    private bool SameTiebreakerGroup(TournamentPlayer a, TournamentPlayer b, List<TiebreakerType> tiebreakers)
    {
        // Points and tiebreaker values are compared for exact equality, so two values that differ
        // only slightly count as different groups.
        if (a.Points != b.Points) return false;
        foreach (var tb in tiebreakers)
            if (GetTiebreakerValue(a, tb) != GetTiebreakerValue(b, tb))
                return false;
        return true;
    }

    public static double GetTiebreakerValue(TournamentPlayer tp, TiebreakerType type)
    {
        // Berger reads the same value as SonnebornBerger. Wins is widened to double, and any type
        // not listed yields 0, so it never changes the order.
        return type switch
        {
            TiebreakerType.BuchholzFull => tp.BuchholzFull,
            TiebreakerType.BuchholzCut1 => tp.BuchholzCut1,
            TiebreakerType.BuchholzCut2 => tp.BuchholzCut2,
            TiebreakerType.SonnebornBerger => tp.SonnebornBerger,
            TiebreakerType.Berger => tp.SonnebornBerger,
            TiebreakerType.NumberOfWins => tp.Wins,
            TiebreakerType.Cumulative => tp.Cumulative,
            TiebreakerType.AverageOpponent => tp.AverageOpponentRating,
            TiebreakerType.PerformanceRating => tp.PerformanceRating,
            TiebreakerType.MedianBuchholz => tp.MedianBuchholz,
            TiebreakerType.DoubleBuchholz => tp.DoubleBuchholz,
            TiebreakerType.Koya => tp.Koya,
            _ => 0
        };
    }
}
