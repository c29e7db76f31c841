/*
 * Holds a strong reference to each handed-over delegate for 15 seconds, so the garbage collector
 * cannot reclaim a callback that native code may still invoke after its owner released it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Pribeno.Sync.Discovery.Windows;

internal static class DnsSdCallbackKeeper
{
	private static readonly ConcurrentDictionary<Delegate, byte> s_inFlight = new();

	internal static void KeepAlive(Delegate? callback)
	{
		if (callback is null) return;

		s_inFlight[callback] = 0;
		_ = Task.Delay(TimeSpan.FromSeconds(15)).ContinueWith(
			static (task, cb) => s_inFlight.TryRemove((Delegate)cb!, out _),
			callback,
			TaskScheduler.Default);
	}
}
