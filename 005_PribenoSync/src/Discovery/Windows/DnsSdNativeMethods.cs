/*
 * Declares the dnsapi.dll DNS-SD entry points, structs and callback delegates that the announcer
 * and browser use, and converts a native service instance into managed values. The register and
 * browse calls take a request struct plus a cancel struct; a return of DNS_REQUEST_PENDING means
 * the result arrives later through the delegate stored in the request. Instances built by
 * DnsServiceConstructInstance or handed to callbacks are read with ReadInstance and released with
 * DnsServiceFreeInstance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Pribeno.Sync.Discovery.Windows;

/// <summary>
/// P/Invoke gegen dnsapi.dll fuer DNS-SD unter Windows 10/11.
/// Entspricht den Deklarationen aus windns.h (1809 / 10.0.17763).
/// </summary>
[SupportedOSPlatform("windows10.0.17763")]
internal static class DnsSdNativeMethods
{
	/// <summary>
	/// The announcer and browser treat this return code as the only success of DnsServiceRegister
	/// and DnsServiceBrowse.
	/// </summary>
	internal const int    DNS_REQUEST_PENDING     = 9506;
	internal const uint   DNS_QUERY_REQUEST_VERSION1 = 0x1;
	internal const uint   DNS_QUERY_REQUEST_VERSION2 = 0x2;

	/// <summary>
	/// Field order and types must match the native layout exactly, since PtrToStructure copies
	/// memory field by field; strings and address buffers stay raw native pointers here.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct DNS_SERVICE_INSTANCE
	{
		public IntPtr  pszInstanceName;
		public IntPtr  pszHostName;
		public IntPtr  ip4Address;       // in_addr oder null
		public IntPtr  ip6Address;       // in6_addr oder null
		public ushort  wPort;
		public ushort  wPriority;
		public ushort  wWeight;
		public uint    dwPropertyCount;
		public IntPtr  keys;             // PWSTR*
		public IntPtr  values;           // PWSTR*
		public uint    dwInterfaceIndex;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct DNS_SERVICE_REGISTER_REQUEST
	{
		public uint    Version;
		public uint    InterfaceIndex;
		public IntPtr  pServiceInstance;
		/// <summary>
		/// Marshalled as a function pointer, so the caller must keep the delegate object referenced
		/// for as long as the registration can still call back.
		/// </summary>
		public DNS_SERVICE_REGISTER_COMPLETE? pRegisterCompletionCallback;
		public IntPtr  pQueryContext;
		public IntPtr  hCredentials;
		[MarshalAs(UnmanagedType.Bool)]
		public bool    unicastEnabled;
	}

	internal struct DNS_SERVICE_CANCEL
	{
		public IntPtr reserved;
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	internal delegate void DNS_SERVICE_REGISTER_COMPLETE(uint status,
		IntPtr pQueryContext, IntPtr pInstance);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	internal delegate void DNS_SERVICE_BROWSE_CALLBACK(uint status,
		IntPtr pQueryContext, IntPtr pDnsServiceInstance);

	// Browse v2 liefert DNS_RECORD statt fertiger DNS_SERVICE_INSTANCE.
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	internal delegate void DNS_SERVICE_BROWSE_CALLBACK_V2(IntPtr pQueryContext,
		IntPtr pDnsRecord);

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct DNS_SERVICE_BROWSE_REQUEST
	{
		public uint Version;
		public uint InterfaceIndex;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string QueryName;
		public DNS_SERVICE_BROWSE_CALLBACK pBrowseCallback;
		public IntPtr pQueryContext;
	}

	[DllImport("dnsapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
	internal static extern IntPtr DnsServiceConstructInstance(
		string pServiceName, string pHostName,
		IntPtr pIp4, IntPtr pIp6,
		ushort wPort, ushort wPriority, ushort wWeight,
		uint dwPropertiesCount,
		[In] string[] keys,
		[In] string[] values);

	[DllImport("dnsapi.dll", ExactSpelling = true)]
	internal static extern void DnsServiceFreeInstance(IntPtr pInstance);

	[DllImport("dnsapi.dll", ExactSpelling = true)]
	internal static extern int DnsServiceRegister(
		ref DNS_SERVICE_REGISTER_REQUEST pRequest,
		ref DNS_SERVICE_CANCEL   pCancel);

	[DllImport("dnsapi.dll", ExactSpelling = true)]
	internal static extern int DnsServiceDeRegister(
		ref DNS_SERVICE_REGISTER_REQUEST pRequest,
		IntPtr pCancel);

	[DllImport("dnsapi.dll", ExactSpelling = true)]
	internal static extern int DnsServiceBrowse(ref DNS_SERVICE_BROWSE_REQUEST pRequest, ref DNS_SERVICE_CANCEL pCancel);

	[DllImport("dnsapi.dll", ExactSpelling = true)]
	internal static extern int DnsServiceBrowseCancel(ref DNS_SERVICE_CANCEL pCancelHandle);

	/// Liest eine DNS_SERVICE_INSTANCE aus nativem Speicher in verwaltete Werte.
	internal static (string Instance, string HostName, ushort Port, Dictionary<string, string> Props, string? Ip4)
		ReadInstance(IntPtr pInstance)
	{
		var inst = Marshal.PtrToStructure<DNS_SERVICE_INSTANCE>(pInstance);

		// Null name pointers become empty strings, which the browser treats as an entry to ignore.
		string instanceName = Marshal.PtrToStringUni(inst.pszInstanceName) ?? "";
		string hostName     = Marshal.PtrToStringUni(inst.pszHostName) ?? "";

		var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// keys and values are parallel native arrays of dwPropertyCount string pointers, with
		// entry i at offset i * IntPtr.Size. Null or empty keys are skipped, a later key that
		// matches an earlier one ignoring case overwrites it, and a null value becomes an empty
		// string.
		for (int i = 0; i < (int)inst.dwPropertyCount; i++)
		{
			IntPtr pKey  = Marshal.ReadIntPtr(inst.keys,   i * IntPtr.Size);
			IntPtr pVal  = Marshal.ReadIntPtr(inst.values, i * IntPtr.Size);
			string? key  = Marshal.PtrToStringUni(pKey);
			if (string.IsNullOrEmpty(key)) continue;
			props[key] = Marshal.PtrToStringUni(pVal) ?? "";
		}

		string? ip4 = null;
		if (inst.ip4Address != IntPtr.Zero)
		{
			// in_addr: vier Bytes in Netzwerk-Byte-Reihenfolge
			byte[] buf = BitConverter.GetBytes((uint)Marshal.ReadInt32(inst.ip4Address));
			// ReadInt32 and GetBytes both use the machine's byte order, so buf holds the four
			// bytes exactly as stored; stored bytes 0A 00 00 05 print as 10.0.0.5.
			ip4 = $"{buf[0]}.{buf[1]}.{buf[2]}.{buf[3]}";
		}

		return (instanceName, hostName, inst.wPort, props, ip4);
	}
}
