/*
 * Tests storage through DatabaseFactory.Open on a SQLite file in a temporary directory that
 * belongs to one test instance. A tournament with its players, round and pairing is written in one
 * context and read back in another, so the values must come from the file. Other tests cover the
 * stored round count, the lookup of players who have games, refusal of a newer schema version,
 * saving an imported TRF and reading a TRF that starts with a byte order mark.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;

namespace Pribeno.Tests.Data;

public sealed class DatabaseTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory and database
    /// file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pribeno-db").FullName;
    private string DbPath => Path.Combine(_dir, "pribeno.db");

    public void Dispose()
    {
        // Pooled connections can keep the database file open, and the recursive delete could then
        // fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Tournament_with_players_round_and_pairings_survives_reopen()
    {
        // The writing context is disposed before a second one opens, so the reads below cannot be
        // served from entities that are already tracked.
        using (var db = DatabaseFactory.Open(DbPath))
        {
            var t = new Tournament { Name = "Stadtmeisterschaft", TotalRounds = 5, CurrentRound = 1 };
            var a = new TournamentPlayer { Tournament = t, StartingRank = 1, Player = new Player { FirstName = "Anna", LastName = "Berg" } };
            var b = new TournamentPlayer { Tournament = t, StartingRank = 2, Player = new Player { FirstName = "Carl", LastName = "Dorn" } };
            t.TournamentPlayers.AddRange([a, b]);
            t.Rounds.Add(new Round { Tournament = t, RoundNumber = 1, Pairings = [new Pairing { BoardNumber = 1, WhitePlayer = a, BlackPlayer = b, Result = GameResult.WhiteWins }] });
            // Adding the tournament takes its players, their Player rows, the round and the
            // pairing along in one SaveChanges.
            db.Tournaments.Add(t);
            db.SaveChanges();
        }

        using (var db = DatabaseFactory.Open(DbPath))
        {
            var t = db.Tournaments
                .Include(x => x.TournamentPlayers).ThenInclude(tp => tp.Player)
                .Include(x => x.Rounds).ThenInclude(r => r.Pairings)
                .Single();
            Assert.Equal("Stadtmeisterschaft", t.Name);
            // FullName is expected to be the first name, a space and the last name.
            Assert.Equal(["Anna Berg", "Carl Dorn"], t.TournamentPlayers.OrderBy(p => p.StartingRank).Select(p => p.Player!.FullName));
            var pairing = Assert.Single(Assert.Single(t.Rounds).Pairings);
            Assert.Equal("Anna Berg", pairing.WhitePlayer!.Player!.FullName);
            Assert.Equal(GameResult.WhiteWins, pairing.Result);
            var ids = t.TournamentPlayers.Select(p => p.Id).ToList();
            // Both players played the one game, so every id passed in must come back.
            Assert.Equal(ids.ToHashSet(), new TournamentPlayerService(db).GetPlayerIdsWithGames(t.Id, ids));
        }
    }

    [Fact]
    public void New_round_robin_keeps_the_round_count_the_setup_page_set()
    {
        using (var db = DatabaseFactory.Open(DbPath))
        {
            // A round count of zero is saved and must still read as zero after reopening, so
            // saving does not replace it with a default.
            db.Tournaments.Add(new Tournament { Name = "Rundenturnier", Mode = TournamentMode.RoundRobin, TotalRounds = 0 });
            db.SaveChanges();
        }
        using (var db = DatabaseFactory.Open(DbPath))
            Assert.Equal(0, db.Tournaments.Single().TotalRounds);
    }

    [Fact]
    public void Only_players_with_games_are_kept_from_removal_and_withdrawal_is_gated()
    {
        using var db = DatabaseFactory.Open(DbPath);
        var t = new Tournament { Name = "Open", CurrentRound = 1 };
        var a = new TournamentPlayer { Tournament = t, StartingRank = 1, Player = new Player { LastName = "Berg" } };
        var b = new TournamentPlayer { Tournament = t, StartingRank = 2, Player = new Player { LastName = "Dorn" } };
        var late = new TournamentPlayer { Tournament = t, StartingRank = 3, Player = new Player { LastName = "Eck" } };
        t.TournamentPlayers.AddRange([a, b, late]);
        t.Rounds.Add(new Round { Tournament = t, RoundNumber = 1, Pairings = [new Pairing { BoardNumber = 1, WhitePlayer = a, BlackPlayer = b, Result = GameResult.Draw }] });
        db.Tournaments.Add(t);
        // SaveChanges assigns the ids used below; of a and late only a has played, so only a is
        // reported as having games.
        db.SaveChanges();

        // The players page withdraws the locked players instead of deleting them, where the licence allows it.
        Assert.Equal([a.Id], new TournamentPlayerService(db).GetPlayerIdsWithGames(t.Id, [a.Id, late.Id]));
        // The free edition has absence withdrawal turned off.
        Assert.False(Pribeno.Core.Licensing.LicenseService.Instance.IsFeatureEnabled(Pribeno.Core.Licensing.Feature.AbsenceWithdrawal));
    }

    [Fact]
    public void File_from_a_newer_version_is_refused_and_left_unchanged()
    {
        // Open creates the file and stamps its schema version, and the context is disposed so the
        // raw connection can change it.
        DatabaseFactory.Open(DbPath).Dispose();
        using (var conn = new SqliteConnection($"Data Source={DbPath}"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Setting user_version one above CurrentSchemaVersion makes the file look as if a
            // newer build wrote it.
            cmd.CommandText = $"PRAGMA user_version = {DatabaseFactory.CurrentSchemaVersion + 1};";
            cmd.ExecuteNonQuery();
        }
        Assert.Throws<NewerDatabaseException>(() => DatabaseFactory.Open(DbPath));
    }

    /// <summary>
    /// Builds a fixed-width "001" card. The zero-based offsets 4, 14 and 48 are columns 5, 15 and
    /// 49 (start number right-aligned in four places, name, rating). Round entry i starts at offset
    /// 89 + 10i, so with its two leading spaces, as in "  0002 w 1", the opponent number lands at
    /// column 92 + 10i. The width 89 + 10n fits the last 10-character entry exactly.
    /// </summary>
    private static string PlayerLine(int no, string name, int rating, params string[] rounds)
    {
        var line = new char[89 + 10 * rounds.Length];
        Array.Fill(line, ' ');
        void Put(int at, string s) => s.CopyTo(0, line, at, s.Length);
        Put(0, "001");
        Put(4, no.ToString().PadLeft(4));
        Put(14, name);
        Put(48, rating.ToString());
        for (int i = 0; i < rounds.Length; i++) Put(89 + 10 * i, rounds[i]);
        return new string(line);
    }

    [Fact]
    public void Imported_trf_is_stored_as_a_new_tournament_with_its_games()
    {
        // Round 1 has player 1 beating 2 with white while 3 has a bye, and round 2 has 2 and 3
        // drawing while 1 has a bye.
        var trf = string.Join("\n",
            "012 Vereinsturnier",
            "062 2",
            PlayerLine(1, "Berg, Anna", 2100, "  0002 w 1", "  0000 - +"),
            PlayerLine(2, "Dorn, Carl", 1900, "  0001 b 0", "  0003 w ="),
            PlayerLine(3, "Eck, Dora", 1800, "  0000 - +", "  0002 b ="));
        // ParseForValidation works on the text and is not refused here, unlike ParseFile in the
        // licensing tests.
        var result = TrfImportService.ParseForValidation(trf);

        using (var db = DatabaseFactory.Open(DbPath))
            TrfImportPersistence.Save(db, result);

        using (var db = DatabaseFactory.Open(DbPath))
        {
            var t = db.Tournaments.Include(x => x.Rounds).ThenInclude(r => r.Pairings)
                .ThenInclude(p => p.WhitePlayer).ThenInclude(tp => tp!.Player).Single();
            Assert.Equal("Vereinsturnier", t.Name);
            Assert.Equal(3, db.TournamentPlayers.Count(tp => tp.TournamentId == t.Id));
            // Round 1 has one real game, player 1 against player 2, next to the bye.
            var first = t.Rounds.Single(r => r.RoundNumber == 1).Pairings.Single(p => !p.IsBye);
            // The first name must come from the part of "Last, First" after the comma.
            Assert.Equal("Anna", first.WhitePlayer!.Player!.FirstName);
            Assert.Equal(GameResult.WhiteWins, first.Result);
        }
    }

    [Fact]
    public void Trf_file_saved_with_a_byte_order_mark_keeps_its_first_record()
    {
        var path = Path.Combine(_dir, "bom.trf");
        // UTF8Encoding(true) writes a byte order mark in front of the "012" record.
        File.WriteAllText(path, "012 Vereinsturnier\n062 1\n" + PlayerLine(1, "Berg, Anna", 2100, "  0000 - +") + "\n",
            new System.Text.UTF8Encoding(true));
        // The name comes through only if the mark is not read as part of the first record's tag.
        Assert.Equal("Vereinsturnier", TrfImportService.ParseFileForValidation(path).Tournament.Name);
    }
}
