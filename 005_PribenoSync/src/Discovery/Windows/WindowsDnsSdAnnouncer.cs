/*
 * Announces this machine as a _pribeno._tcp service over DNS-SD, one StartAsync/StopAsync cycle at
 * a time. StartAsync builds a native instance from the announcement, registers it and waits up to
 * three seconds for the completion callback. StopAsync deregisters, waits up to two seconds, and
 * then Cleanup frees the instance. The request struct, instance pointer and completion delegate
 * are fields because deregistration reuses the same request and native code calls the delegate
 * after StartAsync has returned.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;

namespace Pribeno.Sync.Discovery.Windows;

[SupportedOSPlatform("windows10.0.17763")]
public sealed class WindowsDnsSdAnnouncer : IServiceAnnouncer, IAsyncDisposable
{
	private IntPtr _instance = IntPtr.Zero;
	private DnsSdNativeMethods.DNS_SERVICE_REGISTER_REQUEST _request;
	private DnsSdNativeMethods.DNS_SERVICE_CANCEL           _cancel;
	/// <summary>
	/// Kept in a field so the delegate referenced by the native request is not collected while the
	/// registration is active.
	/// </summary>
	private DnsSdNativeMethods.DNS_SERVICE_REGISTER_COMPLETE? _completion;

	private TaskCompletionSource<uint>? _registered;

	public Task StartAsync(ServiceAnnouncement announcement)
	{
		if (_instance != IntPtr.Zero)
			throw new InvalidOperationException("Announcement läuft bereits.");

		string instance = SanitizeInstanceName(announcement.InstanceName)
			+ "._pribeno._tcp.local";

		string host = Environment.MachineName + ".local";

		var keys   = announcement.TxtProperties.Keys.ToArray();
		var values = announcement.TxtProperties.Values.ToArray();

		_instance = DnsSdNativeMethods.DnsServiceConstructInstance(
			instance, host,
			IntPtr.Zero, IntPtr.Zero,
			(ushort)announcement.Port,
			0, 0,
			(uint)keys.Length,
			keys,
			values);

		if (_instance == IntPtr.Zero)
			throw new InvalidOperationException("DnsServiceConstructInstance fehlgeschlagen.");

		_registered = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);

		// Completes whichever source _registered points to when the callback runs, which lets
		// StopAsync reuse this one delegate to wait for deregistration.
		_completion = (status, _, _) => _registered?.TrySetResult(status);

		_request = new DnsSdNativeMethods.DNS_SERVICE_REGISTER_REQUEST
		{
			Version = DnsSdNativeMethods.DNS_QUERY_REQUEST_VERSION1,
			InterfaceIndex = 0,                      // alle Schnittstellen
			pServiceInstance = _instance,
			pRegisterCompletionCallback = _completion,
			pQueryContext = IntPtr.Zero,
			hCredentials = IntPtr.Zero,
			unicastEnabled = false
		};

		int rc = DnsSdNativeMethods.DnsServiceRegister(ref _request, ref _cancel);
		if (rc != DnsSdNativeMethods.DNS_REQUEST_PENDING)
		{
			Cleanup();
			throw new InvalidOperationException($"DnsServiceRegister fehlgeschlagen (Code {rc}).");
		}

		// Completes on the callback or after three seconds, whichever comes first, so startup does
		// not hang when no callback arrives.
		return Task.WhenAny(_registered.Task, Task.Delay(TimeSpan.FromSeconds(3)));
	}

	public async Task StopAsync()
	{
		if (_instance == IntPtr.Zero) return;

		var deregistered = new TaskCompletionSource<uint>(
			TaskCreationOptions.RunContinuationsAsynchronously);
		// Der Completion-Callback meldet auch das Abmelden ueber _registered.
		_registered = deregistered;

		try { DnsSdNativeMethods.DnsServiceDeRegister(ref _request, IntPtr.Zero); }
		catch { /* Cleanup unten entfernt die Instanz trotzdem */ }

		// kurz auf Bestaetigung warten, bevor der Callback-Delegat freigegeben wird
		await Task.WhenAny(deregistered.Task, Task.Delay(TimeSpan.FromSeconds(2)));
		Cleanup();
	}

	public async ValueTask DisposeAsync() => await StopAsync();

	private void Cleanup()
	{
		if (_instance != IntPtr.Zero)
		{
			try { DnsSdNativeMethods.DnsServiceFreeInstance(_instance); }
			catch { }
			_instance = IntPtr.Zero;
		}
		// Rather than being dropped at once, the delegate stays referenced for another 15 seconds
		// in case native code still calls it.
		DnsSdCallbackKeeper.KeepAlive(_completion);
		_completion = null;
		_registered = null;
	}

	/// Der Instanzname darf keine Punkte enthalten und muss unter
	/// DNS-Labelgrenze von 63 Byte bleiben.
	private static string SanitizeInstanceName(string name)
	{
		var safe = new string(name.Select(c => c == '.' ? '_' : c).ToArray()).Trim();
		if (safe.Length == 0) safe = "Pribeno";
		if (safe.Length > 60) safe = safe[..60];
		while (Encoding.UTF8.GetByteCount(safe) > 63) safe = safe[..^1];
		if (safe.Length > 0 && char.IsHighSurrogate(safe[^1])) safe = safe[..^1];
		return safe;
	}
}
