using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Pribeno.Data;

namespace Pribeno.Data;

/// <summary>
/// All members are static, and DirectoryOverride is the only shared state. Every path derived from
/// DefaultDirectory reads it at the moment of the call, so changing it affects only later calls.
/// </summary>
public static class DatabaseFactory
{
    /// <summary>
    /// Aktuelle Datenbank-Schema-Version.
    /// Wird bei jeder Schema-Änderung (neue Spalten, Tabellen, Umbenennungen) um 1 erhöht.
    /// Ältere Versionen der App erkennen eine neuere Datenbank daran und lehnen das Öffnen ab.
    /// </summary>
    public const int CurrentSchemaVersion = 126;

    /// <summary>
    /// Öffnet eine Pribeno-Datendatei: legt die Datenbank bei Bedarf an,
    /// prüft die Schema-Version und führt die nötigen Spalten-Migrationen aus.
    /// </summary>
    /// <exception cref="NewerDatabaseException">
    /// Die Datendatei stammt aus einer neueren Programmversion.
    /// </exception>
    public static AppDbContext Open(string dbPath)
    {
        // The context is created outside the try so that the catch below can dispose it on any
        // failure. On success, ownership passes to the caller, who must dispose it.
        var ctx = new AppDbContext(dbPath);
        try
        {
            // For a missing or empty database, EnsureCreated builds the full current model, so the
            // ALTER statements below then throw for columns that already exist, and those
            // exceptions are swallowed. For an existing file with tables it leaves the schema
            // untouched, which is why the migration step is still needed.
            ctx.Database.EnsureCreated();

            // A file that was never stamped (for example, one just created) reads as 0, so it
            // always passes the check below.
            int version = ReadUserVersion(ctx);
            // Example: with CurrentSchemaVersion 126, a file stamped 127 throws here before any
            // ALTER runs, so that file is left unmodified. Files stamped 126 or lower continue.
            if (version > CurrentSchemaVersion)
            {
                throw new NewerDatabaseException(version);
            }

            // Migration runs on every open, not only when the stored version is lower. Each
            // statement tolerates being repeated because its error is caught.
            MigrateSchema(ctx);
            // The stamp is written only after migration has run, so a file rejected above keeps
            // its old version number.
            ctx.Database.ExecuteSqlRaw($"PRAGMA user_version = {CurrentSchemaVersion};");
            return ctx;
        }
        catch
        {
            // This also covers NewerDatabaseException. The context is released before `throw;`
            // rethrows the original exception with its stack intact.
            ctx.Dispose();
            throw;
        }
    }

    private static int ReadUserVersion(AppDbContext ctx)
    {
        var conn = ctx.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        // Microsoft.Data.Sqlite returns SQLite integers as a 64-bit value, and Convert.ToInt32
        // narrows it to int.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private static void MigrateSchema(AppDbContext ctx)
    {
        // Each statement has its own try, so a failure (typically a column that already exists)
        // does not stop the ones after it. SQLite only accepts ADD COLUMN … NOT NULL with a
        // non-null default, and existing rows receive that default.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TournamentPlayers ADD COLUMN IsAbsent INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TournamentPlayers ADD COLUMN IsWithdrawn INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN IsDoubleRoundRobin INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TournamentPlayers ADD COLUMN HasPaid INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN BracketSize INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN ScoreSystem INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TimeControl INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN Category INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN ByeValue REAL NOT NULL DEFAULT 1.0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN FirstRoundColor INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // Existing tournament rows get 1400 in this column, not 0.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN DefaultRatingUnrated INTEGER NOT NULL DEFAULT 1400;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN ThirdPlaceMatch INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN PairingMethod INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN KoTieBreakEnabled INTEGER NOT NULL DEFAULT 1;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN KoMaxTieBreaks INTEGER NOT NULL DEFAULT 2;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Pairings ADD COLUMN TieBreakCount INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // SF5A: Team tournament columns
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamBoardCount INTEGER NOT NULL DEFAULT 4;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamIsRoundRobin INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN IsRated INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN IsTeamTournament INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // DSB-Reglement: Bedenkzeit (Zugzeitkontrolle)
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TcSeconds INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TcIncrement INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TcTwoPhase INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // Existing rows get 40 here, while the other time-control columns start at 0.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TcMoveLimit INTEGER NOT NULL DEFAULT 40;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TcTime2Secs INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TcIncrement2 INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // Vereinsschutz
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN ClubProtection INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN ClubProtectionRounds INTEGER NOT NULL DEFAULT 3;"); } catch { }
        // Turnierregeln
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN RulesBody TEXT NOT NULL DEFAULT '';"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN RulesAssociation TEXT NOT NULL DEFAULT '';"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN RulesNotationRequired INTEGER NOT NULL DEFAULT 1;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN RulesNoPhonesAllowed INTEGER NOT NULL DEFAULT 1;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN RulesAntiCheating INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN RulesAllowByes INTEGER NOT NULL DEFAULT 1;"); } catch { }
        // Organisator-Kontaktdaten
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN OrganizerContact TEXT;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN OrganizerAddress TEXT;"); } catch { }
        // SF5E: Berliner Wertung Mannschaftskampf
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamScoringMode INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Teams ADD COLUMN BerlinerPoints REAL NOT NULL DEFAULT 0;"); } catch { }
        // On a file without TeamMatchRecords, these ALTERs throw and are ignored, and the table is
        // then created further down without them. They are added by the next Open, or in this same
        // pass by AddMissingModelColumns if the model maps the table.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TeamMatchRecords ADD COLUMN HomeBerlinerPoints REAL NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TeamMatchRecords ADD COLUMN AwayBerlinerPoints REAL NOT NULL DEFAULT 0;"); } catch { }
        // SF5H: Team-KO special rules columns
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamColorScheme INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamKoTieBreakMode INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Teams ADD COLUMN IsEliminated INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Teams ADD COLUMN EliminatedInRound INTEGER;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Teams ADD COLUMN BracketPosition INTEGER;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TeamMatchRecords ADD COLUMN HomeTeamAdvanced INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TeamMatchRecords ADD COLUMN KoTieBreakCount INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // SF5I: Per-team-match score system (per-round) and config-mode tiebreaker lists
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TeamMatchRecords ADD COLUMN MatchType INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamTiebreaker1 INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamTiebreaker2 INTEGER NOT NULL DEFAULT 1;"); } catch { }
        // SF5G: tiebreak parameters (making KO ties configurable)
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN KoTiebreakTimeSecs INTEGER NOT NULL DEFAULT 300;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN KoTiebreakIncrement INTEGER NOT NULL DEFAULT 3;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN KoArmageddonEnabled INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TiebreakUnplayedMode INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // SF5F: Create TeamMatchRecords table if it does not exist yet
        try
        {
            // IF NOT EXISTS makes this a no-op wherever EnsureCreated or an earlier open already
            // created the table. BoardResultsJson defaults to '[]' so that existing rows hold an
            // empty JSON array.
            ctx.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS TeamMatchRecords (
                Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                TournamentId    INTEGER NOT NULL,
                RoundNumber     INTEGER NOT NULL,
                MatchNumber     INTEGER NOT NULL,
                HomeTeamId      INTEGER NOT NULL,
                AwayTeamId      INTEGER NOT NULL,
                HomeMatchPoints REAL    NOT NULL DEFAULT 0,
                AwayMatchPoints REAL    NOT NULL DEFAULT 0,
                HomeBoardPoints REAL    NOT NULL DEFAULT 0,
                AwayBoardPoints REAL    NOT NULL DEFAULT 0,
                BoardResultsJson TEXT   NOT NULL DEFAULT '[]',
                IsComplete      INTEGER NOT NULL DEFAULT 0,
                FOREIGN KEY (TournamentId) REFERENCES Tournaments(Id),
                FOREIGN KEY (HomeTeamId)   REFERENCES Teams(Id),
                FOREIGN KEY (AwayTeamId)   REFERENCES Teams(Id)
            );");
        }
        catch { }
        // Sync state so it survives restarts
        try
        {
            // SyncSessions is created the same way. Here KnownClientsJson defaults to an empty
            // string rather than '[]'.
            ctx.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS SyncSessions (
                Id               INTEGER PRIMARY KEY AUTOINCREMENT,
                TournamentUid    TEXT    NOT NULL DEFAULT '',
                Enabled          INTEGER NOT NULL DEFAULT 0,
                Token            TEXT    NOT NULL DEFAULT '',
                JoinCode         TEXT    NOT NULL DEFAULT '',
                Port             INTEGER NOT NULL DEFAULT 0,
                AnnounceName     TEXT    NOT NULL DEFAULT '',
                KnownClientsJson TEXT    NOT NULL DEFAULT ''
            );");
        }
        catch { }
        // The Players and Dsb* columns are nullable, so existing rows get NULL. KoRandomDraw and
        // RrPairingSystem start at 0.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Players ADD COLUMN DwzIndex INTEGER;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Players ADD COLUMN Vkz TEXT;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Players ADD COLUMN MemberNo TEXT;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Players ADD COLUMN Gender TEXT;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN DsbTournamentUuid TEXT;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN DsbSubmittedAtUtc TEXT;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN DsbSubmittedFileUuid TEXT;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN KoRandomDraw INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN RrPairingSystem INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // This step runs last, so it only fills gaps left after the fixed statements above. Their
        // explicit defaults (for example 1400, 40 or 300) therefore win over the generic 0 or ''
        // defaults applied there.
        AddMissingModelColumns(ctx);
    }

    /// <summary>
    /// Ergänzt alle Datenbankspalten, die das aktuelle Datenmodell vorsieht, aber
    /// die vorhandene Datei noch nicht kennt.
    /// </summary>
    private static void AddMissingModelColumns(AppDbContext ctx)
    {
        // The connection is opened here because the raw ADO.NET commands below bypass EF's own
        // connection handling.
        var conn = ctx.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            conn.Open();

        // Only entity types present in the EF model are checked. An entity type not mapped to a
        // table yields a null table name and is skipped.
        foreach (var entityType in ctx.Model.GetEntityTypes())
        {
            var tableName = entityType.GetTableName();
            if (tableName == null)
                continue;

            // Tabellenspalten der eingelesenen Datei ermitteln. Eine Tabelle, die im
            // Datenbankschema noch gar nicht existiert, wird hier übersprungen.
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand())
            {
                // table_info returns one row per column, with the column name at index 1. The set
                // ignores case because SQLite treats identifiers case-insensitively.
                cmd.CommandText = $"PRAGMA table_info(\"{tableName}\");";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    columns.Add(reader.GetString(1));
            }
            if (columns.Count == 0)
                continue;

            // A property's column name is resolved for this specific table. A property with no
            // column in it yields null and is skipped below.
            var tableId = Microsoft.EntityFrameworkCore.Metadata.StoreObjectIdentifier.Table(tableName);

            foreach (var property in entityType.GetProperties())
            {
                var columnName = property.GetColumnName(tableId);
                if (columnName == null || columns.Contains(columnName))
                    continue;

                // Der Datenbank-Typ wird aus dem Datenmodell abgeleitet.
                var sqlType = property.GetColumnType();

                // Example: a non-nullable property of type INTEGER missing from the file produces
                // `ALTER TABLE "T" ADD COLUMN "C" INTEGER NOT NULL DEFAULT 0`. A nullable property
                // gets no constraint, and existing rows then hold NULL.
                var ddl = $"ALTER TABLE \"{tableName}\" ADD COLUMN \"{columnName}\" {sqlType}";
                // Only types starting with TEXT get ''. Every other type, including REAL, gets 0.
                if (!property.IsNullable)
                    // Vorhandene Datensätze haben in einer neuen NOT NULL-Spalte keinen Wert,
                    // sie benötigen daher einen Default.
                    ddl += sqlType.StartsWith("TEXT", StringComparison.OrdinalIgnoreCase)
                        ? " NOT NULL DEFAULT ''"
                        : " NOT NULL DEFAULT 0";

                // A failing column is skipped and the loop continues with the next property.
                try { ctx.Database.ExecuteSqlRaw(ddl + ";"); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Öffnet die zentrale Spielerdatenbank im Datenordner (<see cref="DefaultDirectory"/>).
    /// </summary>
    public static AppDbContext OpenPlayerDatabase()
        => Open(Path.Combine(DefaultDirectory, "Spielerdatenbank.sfdb"));

    /// <summary>
    /// Vom Benutzer gewählter Datenordner. Leer/null => <see cref="DefaultDirectory"/>.
    /// </summary>
    public static string? DirectoryOverride { get; set; }

    /// <summary>
    /// Standardordner für alle Pribeno-Dateien: "Dokumente\Pribeno".
    /// Das Verzeichnis wird hier nicht angelegt.
    /// </summary>
    public static string StandardDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "Pribeno");

    /// <summary>
    /// Tatsächlicher Datenordner: <see cref="DirectoryOverride"/> oder der Standard.
    /// </summary>
    public static string DefaultDirectory
        => string.IsNullOrWhiteSpace(DirectoryOverride) ? StandardDirectory : DirectoryOverride;

    /// <summary>
    /// Verschiebt alle .sfdb-Dateien (samt WAL/SHM) aus <paramref name="fromDir"/> nach
    /// <paramref name="toDir"/>. Liefert die Namen der Dateien, die sich nicht verschieben
    /// ließen. Leert vorher alle Connection-Pools, damit die Dateien nicht gesperrt sind.
    /// </summary>
    public static System.Collections.Generic.List<string> MoveDataFiles(string fromDir,
                                                                        string toDir)
    {
        // Each entry has the form "file name: exception message". An empty list means every file
        // moved, or that there was nothing to move.
        var failed = new System.Collections.Generic.List<string>();
        // A missing source folder returns the same empty list as a complete success.
        if (!System.IO.Directory.Exists(fromDir)) return failed;

        // Pools freigeben, damit die Dateien nicht von einem offenen SQLite-Handle gehalten werden.
        SqliteConnection.ClearAllPools();
        // Forcing a collection and waiting for finalizers lets connections that were dropped
        // without Dispose be finalized, so they too release their file handles.
        GC.Collect();
        GC.WaitForPendingFinalizers();

        // Only .sfdb files directly in fromDir are moved. Subfolders are not searched.
        foreach (var path in System.IO.Directory.GetFiles(fromDir, "*.sfdb"))
        {
            var name = System.IO.Path.GetFileName(path);
            try
            {
                // File.Move without an overwrite flag throws if the target already exists or toDir
                // does not exist. Either failure lands in the catch and the loop moves on to the
                // next file.
                System.IO.File.Move(path, System.IO.Path.Combine(toDir, name));
                // SQLite-Nebendateien
                foreach (var ext in new[] { "-wal", "-shm" })
                {
                    // Side files are moved only after their main file has moved. If a side move
                    // throws, the .sfdb is already at the destination but the file is still
                    // reported as failed.
                    var side = path + ext;
                    if (System.IO.File.Exists(side))
                        System.IO.File.Move(side, System.IO.Path.Combine(toDir, name + ext));
                }
            }
            catch (Exception ex)
            {
                failed.Add(name + ": " + ex.Message);
            }
        }
        // Files that moved stay at toDir even when others failed, so callers must expect data
        // split across both folders when the list is not empty.
        return failed;
    }
}
