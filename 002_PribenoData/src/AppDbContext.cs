using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Models;

namespace Pribeno.Data;

/// <summary>
/// Entity Framework Core-Datenbankkontext für die Turnierverwaltung.
/// Als SQLite-Konfiguration.
/// </summary>
public class AppDbContext : DbContext
{
    /// <summary>
    /// Null when built by the parameterless constructor; GetDbPath then falls back to
    /// "Turnierdatenbank.sfdb" in DatabaseFactory.DefaultDirectory.
    /// </summary>
    private readonly string? _dbPath;

    /// <summary>Standard-Konstruktor für EF-Design-Time-Migrationen.</summary>
    public AppDbContext() { }

    /// <summary>
    /// Konstruktor für den Zugriff auf eine bestimmte SQLite-Datenbank.
    /// </summary>
    /// <param name="dbPath">Vollständiger Pfad zur SQLite-Datei.</param>
    public AppDbContext(string dbPath) => _dbPath = dbPath;

    // ==========================================
    // Datenbank-Tabellen (DbSets)
    // ==========================================

    /// <summary>Tabelle für Turniere.</summary>
    public DbSet<Tournament> Tournaments => Set<Tournament>();

    /// <summary>Tabelle für Spielorte (Locations).</summary>
    public DbSet<Location> Locations => Set<Location>();

    /// <summary>Tabelle für Turnierrunden.</summary>
    public DbSet<Round> Rounds => Set<Round>();

    /// <summary>Tabelle für Partien / Paarungen.</summary>
    public DbSet<Pairing> Pairings => Set<Pairing>();

    /// <summary>Tabelle für Team-Matchergebnisse.</summary>
    public DbSet<TeamMatchRecord> TeamMatchRecords => Set<TeamMatchRecord>();

    /// <summary>Tabelle für Einzelspieler in Meldelisten.</summary>
    public DbSet<TeamMember> TeamMembers => Set<TeamMember>();

    /// <summary>Tabelle für Turnier-Ereignisse (Events-Log).</summary>
    public DbSet<TournamentEvent> TournamentEvents => Set<TournamentEvent>();

    /// <summary>Tabelle für Buchholz-Snapshots.</summary>
    public DbSet<BuchholzSnapshot> BuchholzSnapshots => Set<BuchholzSnapshot>();

    /// <summary>Tabelle für die FIDE-Regelanalyse (Cache).</summary>
    public DbSet<FideRuleAnalysis> FideRuleAnalyses => Set<FideRuleAnalysis>();

    /// <summary>Tabelle für die turnierspezifische Spielerdatenbank.</summary>
    public DbSet<Player> Players => Set<Player>();

    /// <summary>Tabelle für zentrale Teams.</summary>
    public DbSet<Team> Teams => Set<Team>();

    /// <summary>Tabelle für die Spielerzuweisung von Turnieren.</summary>
    public DbSet<TournamentPlayer> TournamentPlayers => Set<TournamentPlayer>();

    /// <summary>Tabelle für Tie-Breaker.</summary>
    public DbSet<TieBreaker> TieBreakers => Set<TieBreaker>();

    /// <summary>Tabelle für die OP-Log-Einträge.</summary>
    public DbSet<OpLogEntry> OpLog => Set<OpLogEntry>();

    /// <summary>Tabelle für Lizenzdateien.</summary>
    public DbSet<LicenseFile> LicenseFiles => Set<LicenseFile>();

    /// <summary>Tabelle für gespeicherte NVDA-Profile.</summary>
    public DbSet<NvdaProfileEntry> NvdaProfiles => Set<NvdaProfileEntry>();

    /// <summary>Tabelle für BPS-Wertungspunkte pro Spieler pro Runde (Best Points System).</summary>
    public DbSet<Pribeno.Core.Models.BpsRecord> BpsRecords => Set<Pribeno.Core.Models.BpsRecord>();

    // ==========================================
    // LAN-Synchronisations-Tabellen
    // ==========================================

    /// <summary>Lokaler Geräte-Fingerabdruck.</summary>
    public DbSet<NodeIdentity> NodeIdentities => Set<NodeIdentity>();

    /// <summary>Persistiert aktuell reservierte, noch nicht verbrauchte Lizenzen.</summary>
    public DbSet<ReservedLicense> ReservedLicenses => Set<ReservedLicense>();

    /// <summary>Persistiert ausstehende Transferanforderungen.</summary>
    public DbSet<PendingTransferRequest> PendingTransferRequests => Set<PendingTransferRequest>();

    /// <summary>Persistiert übernommene Turniere.</summary>
    public DbSet<AdoptedTournament> AdoptedTournaments => Set<AdoptedTournament>();

    /// <summary>Sync-Sitzung je Turnier.</summary>
    public DbSet<SyncSession> SyncSessions => Set<SyncSession>();

    // ==========================================

    /// <summary>
    /// Gibt den gesetzten Datenbankpfad zurück, ansonsten das Standardverzeichnis der Factory.
    /// </summary>
    private string GetDbPath() => _dbPath ?? Path.Combine(DatabaseFactory.DefaultDirectory, "Turnierdatenbank.sfdb");

    /// <summary>
    /// Konfiguriert die Datenbankanbindung.
    /// Falls kein spezifischer Pfad gesetzt wurde, wird auf die Standardverzeichnis-Datenbank zurückgefallen.
    /// </summary>
    /// <param name="optionsBuilder">EF Core Options Builder.</param>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Options supplied from outside take precedence. Otherwise the database is the given file.
        if (!optionsBuilder.IsConfigured)
            optionsBuilder.UseSqlite($"Data Source={GetDbPath()}");
    }

    /// <summary>
    /// Erzeugt die Tabellenzuordnung und den Index-Aufbau im Modell.
    /// </summary>
    /// <param name="mb">EF Core Modell-Builder.</param>
    protected override void OnModelCreating(ModelBuilder mb)
    {
        // Tournament – Indizes
        mb.Entity<Tournament>()
          .HasIndex(t => t.Name)
          .HasDatabaseName("idx_tournament_name");

        // Location – Indizes
        mb.Entity<Location>()
          .HasIndex(l => l.Name)
          .HasDatabaseName("idx_location_name");

        // Round – Indizes
        mb.Entity<Round>()
          .HasIndex(r => new { r.TournamentId, r.RoundNumber })
          .IsUnique()
          .HasDatabaseName("idx_round_tournament");

        // Pairing – Indizes
        mb.Entity<Pairing>()
          .HasIndex(p => p.RoundId)
          .HasDatabaseName("idx_pairing_round");

        // White and black get separate indexes so that lookups by either colour can each use an
        // index.
        mb.Entity<Pairing>()
          .HasIndex(p => p.WhitePlayerId)
          .HasDatabaseName("idx_pairing_white");

        mb.Entity<Pairing>()
          .HasIndex(p => p.BlackPlayerId)
          .HasDatabaseName("idx_pairing_black");

        // Player – Indizes
        mb.Entity<TournamentPlayer>()
          .HasIndex(p => p.TournamentId)
          .HasDatabaseName("idx_player_tournament");

        // These two Player indexes are separate, not composite, so filtering by team alone does
        // not depend on the TournamentId prefix.
        mb.Entity<TeamMember>()
          .HasIndex(p => p.TeamId)
          .HasDatabaseName("idx_player_team");


        // This index has no explicit name, so EF Core generates one. A later rename of the
        // property or table changes the name that is expected.
        mb.Entity<TournamentEvent>()
          .HasIndex(e => e.TournamentId);
        
        // Buchholz-Serialisierung PropertyConverter
        mb.Entity<BuchholzSnapshot>()
          .Property(b => b.HalfPointsValuesJson)
          .HasConversion(
              v => System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
              v => System.Text.Json.JsonSerializer.Deserialize<double[]>(v, (System.Text.Json.JsonSerializerOptions?)null) ?? Array.Empty<double>());

        // FideRuleAnalysis – Indizes
        mb.Entity<FideRuleAnalysis>()
          .HasIndex(r => r.RulePath)
          .HasDatabaseName("idx_fide_rule_path");
          
        // Rows are looked up both by rule path and by scan time, which is why each column has its
        // own index.
        mb.Entity<FideRuleAnalysis>()
          .HasIndex(r => r.LastScanned)
          .HasDatabaseName("idx_fide_last_scanned");
          
        // OpLogEntry – Default-Werte
        mb.Entity<OpLogEntry>()
          .Property(o => o.GoodwillTransferCount)
          .HasDefaultValue(0);
          
        // LAN-Synchronisations-Tabellen – Index
        mb.Entity<PendingTransferRequest>()
          .HasIndex(p => p.SourceNodeId)
          .HasDatabaseName("idx_pending_transfer_source");

        // Sync-Sitzung: genau eine Zeile pro Turnier (Upsert-Schlüssel = TournamentUid).
        mb.Entity<SyncSession>()
          .HasIndex(s => s.TournamentUid)
          .IsUnique()
          .HasDatabaseName("idx_sync_session_tournament");

        // BPS-Records: genau ein Satz Punkte pro Spieler pro Runde.
        mb.Entity<Pribeno.Core.Models.BpsRecord>()
          .HasIndex(b => new { b.TournamentId, b.RoundNumber, b.PlayerId })
          .IsUnique()
          .HasDatabaseName("idx_bps_round_player");
    }
}
