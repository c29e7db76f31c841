using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Pribeno.Sync.Host;

/// <summary>
/// IPv4 + Port + Joincode zu einem Verbindungscode.
///
/// Format: XXXX-XXXX-XXXX-XXXX (Base32, 16 Zeichen)
///
///   addr+port : 10 Zeichen (IPv4 32 Bit + Port 16 Bit)
///   joincode  : 6 Zeichen
/// </summary>
public static class ConnectCode
{
	private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

	// 10 Zeichen kodieren IPv4 (32 Bit) + Port (16 Bit) = 48 Bit.
	private const int AddressChars = 10;
	private const int TotalChars   = 16;

	public static string Encode(IPAddress ip, int port, string joinCode)
	{
		if (ip.AddressFamily != AddressFamily.InterNetwork)
			throw new ArgumentException("Nur IPv4 wird im Verbindungscode kodiert.", nameof(ip));
		if (port is <= 0 or > 65535)
			throw new ArgumentOutOfRangeException(nameof(port));

		// 48 Bit: IPv4 (32 Bit) um 16 Bit Port verschoben
		ulong v = 0;
		foreach (byte b in ip.GetAddressBytes())
			v = (v << 8) | b;
		v = (v << 16) | (ushort)port;

		// genau 10 Zeichen: 48 Bit / 5
		var buf = new char[AddressChars];
		// Ten 5-bit digits carry 50 bits, most significant first, so the first digit holds only
		// the top 3 bits.
		for (int i = AddressChars - 1; i >= 0; i--)
		{
			buf[i] = Alphabet[(int)(v & 31)];
			v >>= 5;
		}

		string raw = new string(buf) + JoinCode.Normalize(joinCode);
		// The raw string must have at least 16 characters or Substring throws, and anything past
		// 16 is not emitted. The normalized join code must therefore be 6 long.
		return string.Join("-", Enumerable.Range(0, 4).Select(i => raw.Substring(i * 4, 4)));
	}

	public static bool TryDecode(string input, out string host, out int port, out string joinCode)
	{
		host = "";
		port = 0;
		joinCode = "";

		string code = JoinCode.Normalize(input);
		if (code.Length != TotalChars)
			return false;

		// erst rekonstruieren, dann gegenpruefen
		ulong v = 0;
		for (int i = 0; i < AddressChars; i++)
		{
			int idx = Alphabet.IndexOf(code[i]);
			if (idx < 0) return false;
			v = (v << 5) | (uint)idx;
		}
		int decodedPort = (int)(v & 0xFFFF);
		ulong ipVal = v >> 16;

		var bytes = new byte[4];
		// Only the low 32 bits of ipVal fill the four bytes. Higher bits from the first digit are
		// dropped.
		for (int i = 3; i >= 0; i--)
		{
			bytes[i] = (byte)(ipVal & 0xFF);
			ipVal >>= 8;
		}

		if (decodedPort == 0 || (bytes is [0, 0, 0, 0]))
			return false;

		host = new IPAddress(bytes).ToString();
		port = decodedPort;
		joinCode = code[AddressChars..];
		return true;
	}
}
