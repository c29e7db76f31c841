namespace Pribeno.Core.Models;

/// <summary>
/// Persisted state for the LAN table-sync host on one tournament. Lets the host
/// resume with the same auth token, port and join code after a restart, and keep
/// the list of clients that have already fetched the tournament.
/// </summary>
public class SyncSession
{
    /// <summary>
    /// Every field here is kept across restarts, so the host can resume with the same credentials.
    /// </summary>
    public int Id { get; set; }

    /// <summary>The <see cref="Tournament.Uid"/> this session belongs to.</summary>
    public string TournamentUid { get; set; } = "";

    /// <summary>Whether the host server should resume on next launch.</summary>
    public bool Enabled { get; set; }

    /// <summary>Bearer token clients authenticate with.</summary>
    public string Token { get; set; } = "";

    /// <summary>Code clients use to pick this host.</summary>
    public string JoinCode { get; set; } = "";

    /// <summary>
    /// Port is stored as given; nothing here checks that it falls in a valid range.
    /// </summary>
    public int Port { get; set; }
    public string AnnounceName { get; set; } = "";

    /// <summary>JSON array of client names that have already fetched the tournament.</summary>
    public string KnownClientsJson { get; set; } = "[]";
}
