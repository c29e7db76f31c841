/*
 * Parses sync join links and throttles failed join attempts per IP address. TryParse accepts only
 * absolute URIs with the pribeno-sync scheme, and JoinRateLimiter counts failures in a sliding
 * one-minute window under a lock.
 */
using System;
using System.Collections.Generic;

namespace Pribeno.Sync.Host;

/// <summary>
/// Einschreibe-Link fuer die Sync-Verbindung.
///   pribeno-sync://join?host=192.168.1.10&amp;port=47806&amp;token=A7K4M2&amp;name=Tisch-1
/// </summary>
public static class SyncJoinLink
{
	public static bool TryParse(string? payload, out string host, out int port, out string token, out string? name)
	{
		host = "";
		token = "";
		name = null;
		port = 0;

		if (string.IsNullOrWhiteSpace(payload))
			return false;

		if (!Uri.TryCreate(payload.Trim(), UriKind.Absolute, out var uri))
			return false;

		if (!string.Equals(uri.Scheme, "pribeno-sync", StringComparison.OrdinalIgnoreCase))
			return false;

		foreach (var part in uri.Query.TrimStart('?')
			.Split('&', StringSplitOptions.RemoveEmptyEntries))
		{
			int eq = part.IndexOf('=');
			// Parts without "=" or with an empty key are skipped; keys match case-sensitively, and
			// a repeated key overwrites the earlier value.
			if (eq <= 0) continue;

			string key = part.Substring(0, eq);
			string val = Uri.UnescapeDataString(part[(eq + 1)..]);

			switch (key)
			{
				case "host":  host  = val; break;
				// A non-numeric port such as "port=abc" leaves port at 0, which makes the final
				// check fail.
				case "port":  int.TryParse(val, out port); break;
				case "token": token = val; break;
				case "name":  name  = val; break;
			}
		}

		return host.Length > 0 && token.Length > 0 && port is > 0 and <= 65535;
	}
}

/// <summary>
/// Begrenzt fehlgeschlagene Joinversuche pro IP.
/// </summary>
public sealed class JoinRateLimiter
{
	private const int MaxFailures = 5;
	private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

	private readonly object _lock = new();
	private readonly Dictionary<string, Queue<DateTime>> _failures = new();

	public bool IsBlocked(string ip)
	{
		lock (_lock)
		{
			if (!_failures.TryGetValue(ip, out var q)) return false;
			Prune(q);
			// After five failures within the last minute the IP stays blocked until the oldest of
			// them is more than a minute old.
			return q.Count >= MaxFailures;
		}
	}

	public void RegisterFailure(string ip)
	{
		lock (_lock)
		{
			if (!_failures.TryGetValue(ip, out var q))
				_failures[ip] = q = new Queue<DateTime>();

			Prune(q);
			q.Enqueue(DateTime.UtcNow);
		}
	}

	private static void Prune(Queue<DateTime> q)
	{
		// Entries are enqueued in arrival order, so removal from the front stops at the first
		// timestamp still inside the window.
		var cutoff = DateTime.UtcNow - Window;
		while (q.Count > 0 && q.Peek() < cutoff) q.Dequeue();
	}
}
