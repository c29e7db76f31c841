/*
 * Immutable description of one sync host found by service discovery; records compare by value.
 */
namespace Pribeno.Sync.Discovery;

public sealed record DiscoveredHost(
	string InstanceName,
	string HostName,
	string Address,
	int    Port,
	int    ProtocolVersion,
	string TournamentName);
