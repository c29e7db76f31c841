using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Pribeno.Core.Licensing;

/// <summary>
/// Stable per-host fingerprint. Uses the Windows install id when available,
/// otherwise primary MAC + machine name + system folder, hashed with SHA-256
/// so the raw values never leave the box. Cached in memory after the first call.
/// </summary>
public static class MachineFingerprint
{
    /// <summary>
    /// Unsynchronized, so concurrent first calls may each compute, and all get the same value.
    /// </summary>
    private static string? _cached;

    /// <summary>
    /// Computed once per process; later changes to MAC, host name or registry do not show up until
    /// restart.
    /// </summary>
    public static string Current => _cached ??= Compute();

    private static string Compute()
    {
        var components = new List<string>();

        // When the install id is present it is the only component, so MAC and host name changes
        // leave the fingerprint unchanged.
        var installId = ReadWindowsInstallId();
        if (!string.IsNullOrWhiteSpace(installId))
            components.Add("os:" + installId);
        else
        {
            // Linux/macOS or weird-Windows fallback: first physical interface
            // MAC, machine name and system folder.
            try
            {
                // Ordering by interface id keeps the choice stable across enumerations; empty
                // addresses are dropped before the choice.
                var mac = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                             && n.GetPhysicalAddress().GetAddressBytes().Length > 0)
                    .OrderBy(n => n.Id)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
                if (mac is not null) components.Add("mac:" + mac);
            }
            catch
            {
                // No interfaces / perms missing -- safe to skip.
            }
            try { components.Add("host:" + Environment.MachineName); }
            catch { /* sandboxed runtimes refuse */ }

            try
            {
                var sysDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                if (!string.IsNullOrWhiteSpace(sysDir))
                    components.Add("os2:" + sysDir);
            }
            catch
            {
                // Skipped; the fallback below covers an empty component list.
            }
        }

        // Never hash an empty string, since every host without readable components would then
        // share one fingerprint.
        if (components.Count == 0)
            components.Add("fallback:" + Environment.MachineName + ":" + Environment.UserName);

        // The prefixes keep components apart, so "mac:X" and "host:X" hash differently.
        var composed = string.Join("|", components);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(composed));
        // 32 bytes give 64 lowercase hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string? ReadWindowsInstallId()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // Uses the 64-bit view so a 32-bit process reads the same key as a 64-bit one instead
            // of the redirected one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            // A missing key, denied access or a non-string value all lead to the fallback
            // components.
            return null;
        }
    }
}
