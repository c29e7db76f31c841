using System.Collections.Generic;

namespace Pribeno.Sync.Discovery;

/// <summary>
/// Welche Informationen ein Sync-Rechner zur Ankuendigung und zur Kontaktaufnahme braucht.
/// </summary>
public sealed record ServiceAnnouncement(
	string InstanceName,
	int    Port,
	IReadOnlyDictionary<string, string> TxtProperties);
