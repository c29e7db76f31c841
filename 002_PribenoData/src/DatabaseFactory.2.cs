using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace Pribeno.Data;

/// <summary>
/// Factory-Klasse zur Erstellung und Verwaltung von SQLite-Datenbankkontexten.
/// </summary>
public static class DatabaseFactory
{
    /// <summary>
    /// Aktuelle Schemaversion.
    /// </summary>
    public const int CurrentSchemaVersion = 124;

    /// <summary>
    /// Öffnet eine neue Datenbankverbindung für einen bestimmten Pfad.
    /// </summary>
    /// <param name="dbPath">Pfad der .sfdb-Datenbank.</param>
    /// <returns>Ein einsatzbereiter AppDbContext.</returns>
    /// <exception cref="NewerDatabaseException">Wenn die Datenbank neuer ist als CurrentSchemaVersion.</exception>
    public static AppDbContext Open(string dbPath)
    {
        // The context is created before the try block so that the catch below can dispose it when
        // any later step throws.
        AppDbContext ctx = new AppDbContext(dbPath);

        // Ownership passes to the caller only on the successful return path; every failure path
        // disposes the context before the exception leaves Open.
        try
        {
            // Stelle sicher, dass die Datenbank existiert
            ctx.Database.EnsureCreated();

            // Schemaversion via user_version prüfen
            int currentVersion = ReadUserVersion(ctx);
            // Example: a file stamped 125 opened by this code (124) throws here, before any ALTER
            // TABLE runs, so a newer file is left unchanged. A file just created by EnsureCreated
            // reads 0 and continues.
            if (currentVersion > CurrentSchemaVersion)
            {
                throw new NewerDatabaseException(currentVersion);
            }
            // Bei älteren Datenbanken aktualisieren: fehlende Tabellen und Spalten ergänzen.
            MigrateSchema(ctx);
            // The stamp is written after migration. Migration itself is not gated on the stored
            // version, so it runs again on every Open, and its statements are written to tolerate
            // that.
            ctx.Database.ExecuteSqlRaw($"PRAGMA user_version = {CurrentSchemaVersion};");

            // The connection opened in ReadUserVersion is not closed here and stays with the
            // returned context.
            return ctx;
        }
        catch
        {
            // Disposing here releases the connection that ReadUserVersion may already have opened.
            ctx.Dispose();
            // A bare throw keeps the original exception and its stack trace, so callers can still
            // catch NewerDatabaseException by type.
            throw;
        }
    }

    /// <summary>
    /// Ermittelt die aktuelle Datenbank-Schemaversion.
    /// </summary>
    /// <returns>Die ermittelte Versionsnummer (0 falls user_version nicht gesetzt ist).</returns>
    private static int ReadUserVersion(AppDbContext ctx)
    {
        DbConnection conn = ctx.Database.GetDbConnection();
        // The connection is opened only if it is closed, because EF may have closed it after
        // EnsureCreated.
        if (conn.State != ConnectionState.Open)
            conn.Open();
        
        using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        object? res = cmd.ExecuteScalar();
        // Convert.ToInt32 accepts whichever boxed integer type the provider returns, and a null
        // result is treated as version 0.
        return res == null ? 0 : Convert.ToInt32(res);
    }

    /// <summary>
    /// Ergänzt in älteren Datenbankdateien fehlende Tabellen und Spalten.
    /// </summary>
    private static void MigrateSchema(AppDbContext ctx)
    {
        // Fehlende Spalten ergänzen — idempotent: SQLite meldet bei vorhandener Spalte einen
        // Fehler, der hier folgenlos verschluckt wird.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TournamentPlayers ADD COLUMN IsAbsent INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // SQLite requires a non-null default when ADD COLUMN is NOT NULL, so existing rows receive
        // the default, here 0. Each statement has its own try so that one failure does not skip
        // the rest.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TournamentPlayers ADD COLUMN IsWithdrawn INTEGER NOT NULL DEFAULT 0;"); } catch { }

        // Doppelrundenturnier
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN IsDoubleRoundRobin INTEGER NOT NULL DEFAULT 0;"); } catch { }

        // Startgeld/Zahlungsstatus
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TournamentPlayers ADD COLUMN HasPaid INTEGER NOT NULL DEFAULT 0;"); } catch { }

        // BracketSize
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN BracketSize INTEGER NOT NULL DEFAULT 0;"); } catch { }

        // Turnier-Einstellungen: ScoreSystem, TimeControl, Category, ByeValue, FirstRoundColor, DefaultRatingUnrated
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN ScoreSystem INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TimeControl INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN Category INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // Tournaments that already exist get a bye value of 1.0 rather than 0.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN ByeValue REAL NOT NULL DEFAULT 1.0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN FirstRoundColor INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // Existing tournaments get 1400 as the default rating for unrated players.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN DefaultRatingUnrated INTEGER NOT NULL DEFAULT 1400;"); } catch { }

        // Spiel um Platz 3, Paarungsmethode + KO-Tiebreak
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN ThirdPlaceMatch INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN PairingMethod INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // A default of 1 means the setting starts enabled for tournaments already in the file.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN KoTieBreakEnabled INTEGER NOT NULL DEFAULT 1;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN KoMaxTieBreaks INTEGER NOT NULL DEFAULT 2;"); } catch { }
        // This column goes on Pairings, not Tournaments, and holds a count per pairing.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Pairings ADD COLUMN TieBreakCount INTEGER NOT NULL DEFAULT 0;"); } catch { }

        // Team-Bretter, Team-Rundenturnier
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamBoardCount INTEGER NOT NULL DEFAULT 4;"); } catch { }
        // Existing tournaments are treated as non-round-robin team events.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamIsRoundRobin INTEGER NOT NULL DEFAULT 0;"); } catch { }

        // Turnierflags, Bedenkzeit
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN IsRated INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN IsTeamTournament INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TcSeconds INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TcIncrement INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TcTwoPhase INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // Existing rows get 40 as the move limit.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TcMoveLimit INTEGER NOT NULL DEFAULT 40;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TcTime2Secs INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TcIncrement2 INTEGER NOT NULL DEFAULT 0;"); } catch { }

        // Paarungsschutz Klub/Verband; Regeln
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN ClubProtection INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN ClubProtectionRounds INTEGER NOT NULL DEFAULT 3;"); } catch { }
        // A NOT NULL TEXT column needs a default too, so existing tournaments get an empty string.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN RulesBody TEXT NOT NULL DEFAULT '';"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN RulesAssociation TEXT NOT NULL DEFAULT '';"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN RulesNotationRequired INTEGER NOT NULL DEFAULT 1;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN RulesNoPhonesAllowed INTEGER NOT NULL DEFAULT 1;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN RulesAntiCheating INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN RulesAllowByes INTEGER NOT NULL DEFAULT 1;"); } catch { }

        // Veranstalter-Kontakt/-Anschrift
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN OrganizerContact TEXT;"); } catch { }
        // Without NOT NULL no default is needed, and existing rows read NULL.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN OrganizerAddress TEXT;"); } catch { }

        // Team-Wertungsmodus; Berliner Punkte je Team
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamScoringMode INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // The Berliner points total is stored on the Teams table.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Teams ADD COLUMN BerlinerPoints REAL NOT NULL DEFAULT 0;"); } catch { }

        // Berliner Punkte je Match
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TeamMatchRecords ADD COLUMN HomeBerlinerPoints REAL NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TeamMatchRecords ADD COLUMN AwayBerlinerPoints REAL NOT NULL DEFAULT 0;"); } catch { }

        // Team-Farbschema
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamColorScheme INTEGER NOT NULL DEFAULT 0;"); } catch { }

        // Team-KO-Tiebreak-Modus
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamKoTieBreakMode INTEGER NOT NULL DEFAULT 0;"); } catch { }

        // Team-KO-Felder, Team-Tiebreaks, Armageddon, ungespielte Partien
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Teams ADD COLUMN IsEliminated INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // Nullable columns leave existing teams with NULL for the elimination round and the
        // bracket position.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Teams ADD COLUMN EliminatedInRound INTEGER;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Teams ADD COLUMN BracketPosition INTEGER;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TeamMatchRecords ADD COLUMN HomeTeamAdvanced INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TeamMatchRecords ADD COLUMN KoTieBreakCount INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE TeamMatchRecords ADD COLUMN MatchType INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamTiebreaker1 INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TeamTiebreaker2 INTEGER NOT NULL DEFAULT 1;"); } catch { }
        // Existing tournaments get 300 seconds of tiebreak time with a 3-second increment.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN KoTiebreakTimeSecs INTEGER NOT NULL DEFAULT 300;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN KoTiebreakIncrement INTEGER NOT NULL DEFAULT 3;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN KoArmageddonEnabled INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN TiebreakUnplayedMode INTEGER NOT NULL DEFAULT 0;"); } catch { }

        // Ergebnisse je Match
        try
        {
            // This CREATE runs after the earlier ALTERs on TeamMatchRecords. In a file without the
            // table those ALTERs failed silently, and the table created here lacks their columns.
            // AddMissingModelColumns, which runs last, adds them from the model.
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

        // Sync-Sitzungen
        try
        {
            // IF NOT EXISTS leaves an existing table untouched. Model columns not listed here are
            // supplied later by AddMissingModelColumns.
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

        // DWZ-Index, VKZ, Mitgliedsnummer, Geschlecht je Spieler.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Players ADD COLUMN DwzIndex INTEGER;"); } catch { }
        // Player columns are added as nullable, so existing players read NULL.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Players ADD COLUMN Vkz TEXT;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Players ADD COLUMN MemberNo TEXT;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Players ADD COLUMN Gender TEXT;"); } catch { }

        // DSB-Turnier-UID, Übermittlungszeitpunkt und Datei-UID
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN DsbTournamentUuid TEXT;"); } catch { }
        // The submission time is stored as TEXT, like the other DSB fields.
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN DsbSubmittedAtUtc TEXT;"); } catch { }
        try { ctx.Database.ExecuteSqlRaw("ALTER TABLE Tournaments ADD COLUMN DsbSubmittedFileUuid TEXT;"); } catch { }

        // Zusätzliche Felder aus dem Domänenmodell, die oben nicht einzeln ergänzt werden.
        AddMissingModelColumns(ctx);
    }

    /// <summary>
    /// Ergänzt jede im Modell, aber (noch) nicht in der physischen Tabelle vorhandene Spalte.
    /// Tabellen, die es physisch noch nicht gibt, werden übersprungen.
    /// </summary>
    private static void AddMissingModelColumns(AppDbContext ctx)
    {
        DbConnection conn = ctx.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open) conn.Open();

        // This loop covers every entity type in the model. Columns already added by the explicit
        // statements are found present and skipped.
        foreach (Microsoft.EntityFrameworkCore.Metadata.IEntityType entity in ctx.Model.GetEntityTypes())
        {
            // Entity types without a table name have nothing to alter and are skipped.
            string? table = entity.GetTableName();
            if (table is null) continue;

            var presentCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (DbCommand cmd = conn.CreateCommand())
            {
                // The table name is double-quoted as an identifier, and column 1 of each result
                // row is the column name.
                cmd.CommandText = $"PRAGMA table_info(\"{table}\");";
                using DbDataReader r = cmd.ExecuteReader();
                while (r.Read()) presentCols.Add(r.GetString(1)); // Spalte 1 ist der Spaltenname bei table_info
            }
            if (presentCols.Count == 0) continue; // diese Tabelle existiert noch gar nicht

            // The column name must be resolved for a concrete table, because a property's name and
            // its column name can differ.
            var objId = Microsoft.EntityFrameworkCore.Metadata.StoreObjectIdentifier.Table(table);

            foreach (Microsoft.EntityFrameworkCore.Metadata.IProperty prop in entity.GetProperties())
            {
                // Null means the property has no column in this table, and a name already present
                // (compared case-insensitively) is skipped.
                string? col = prop.GetColumnName(objId);
                if (col is null || presentCols.Contains(col)) continue;

                // Datentyp aus dem EF-Spaltentyp ableiten.
                string sqlType = prop.GetColumnType();

                // Example: a missing non-nullable string property gives ALTER TABLE "T" ADD COLUMN
                // "C" TEXT NOT NULL DEFAULT ''. Any other non-nullable type, such as INTEGER or
                // REAL, gets DEFAULT 0 instead.
                string sql = $"ALTER TABLE \"{table}\" ADD COLUMN \"{col}\" {sqlType}";
                // Nullable properties get a plain column, so existing rows read NULL.
                if (!prop.IsNullable)
                    sql += sqlType.Equals("TEXT", StringComparison.OrdinalIgnoreCase) ? " NOT NULL DEFAULT ''" : " NOT NULL DEFAULT 0";
                // Failures are ignored as in MigrateSchema. A column that could not be added is
                // attempted again on the next Open.
                try { ctx.Database.ExecuteSqlRaw(sql + ";"); } catch { }
            }
        }
    }

    /// <summary>
    /// The player database goes through the same Open path, so it gets the same version check,
    /// migration and full AppDbContext table set.
    /// </summary>
    public static AppDbContext OpenPlayerDatabase()
    {
        // The file name is fixed and lives in DefaultDirectory beside the fallback tournament file
        // that AppDbContext uses.
        return Open(Path.Combine(DefaultDirectory, "Spielerdatenbank.sfdb"));
    }

    /// <summary>
    /// The path is computed on every read from the current user's Documents folder, and the folder
    /// is not created by this code.
    /// </summary>
    public static string DefaultDirectory
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Pribeno");
        }
    }
}
