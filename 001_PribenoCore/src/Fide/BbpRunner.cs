using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Pribeno.Core.Fide;

/// <summary>
/// Captured outcome of one bbpPairings invocation. Stdout/stderr are buffered
/// in full.
/// </summary>
/// <param name="ExitCode">bbpPairings exit code (0=ok, 1=invalid, 2=bad args, 3=io, 4=verify, 5=unsupported).</param>
/// <param name="StdOut">Standard output.</param>
/// <param name="StdErr">Standard error.</param>
/// <param name="OutputPath">Path the output file ended up at, if any.</param>
public sealed record BbpResult(int ExitCode, string StdOut, string StdErr, string? OutputPath)
{
    /// <summary>
    /// Only 0 counts as success, including for -c, where 4 means a check failed.
    /// </summary>
    public bool Success => ExitCode == 0;

    /// <summary>Map a numeric exit code to a short human description.</summary>
    public string ExitCodeMeaning => ExitCode switch
    {
        0 => "OK",
        1 => "Pairing not valid (-p/-m/-c could not be produced)",
        2 => "Erroneous arguments",
        3 => "I/O error (missing file, unreadable input, write failure)",
        4 => "Verification failed (-c failed at least one check)",
        5 => "Unsupported pairing system for requested operation",
        _ => $"Unknown exit code {ExitCode}",
    };
}

/// <summary>
/// Subprocess wrapper around the bbpPairings binary.
///
///  • <see cref="Pair"/> -- hand bbpPairings a current TRF and get the next
///    round's pairings back.
///
///  • <see cref="Check"/> -- verify the pairings recorded in a TRF.
///
///  • <see cref="Generate"/> -- let bbpPairings generate a complete synthetic
///    tournament TRF from an optional config and seed.
/// </summary>
public static class BbpRunner
{
    /// <summary>Default per-call wall-clock limit.</summary>
    public const int DefaultTimeoutMs = 30_000;
    public const string KeepFilesEnvVar = "PRIBENO_BBP_KEEP";

    public static bool KeepFiles
    {
        get
        {
            var s = Environment.GetEnvironmentVariable(KeepFilesEnvVar)?.Trim();
            // Accepted case-insensitively: "1", "true" and "yes", with surrounding whitespace
            // trimmed; anything else, or an unset variable, is false.
            return s == "1" || s?.Equals("true", StringComparison.OrdinalIgnoreCase) == true
                || s?.Equals("yes", StringComparison.OrdinalIgnoreCase) == true;
        }
    }

    /// <summary>
    /// Pair round+1 of an existing tournament. Reads <paramref name="trfPath"/> as
    /// currently-recorded results and writes pairings for the next round to
    /// <paramref name="outPath"/>. Returns the pair list parsed from the output
    /// (one <c>(white, black)</c> tuple per line) on success.
    /// </summary>
    public static List<(int White, int Black)> Pair(string trfPath, string outPath,
        BbpSystem system = BbpSystem.Dutch, string? binary = null)
    {
        binary ??= BbpBinaryLocator.Require();
        var sysArg = SystemArg(system);
        var result = Run([sysArg, trfPath, "-p", outPath], binary);
        // Exit 1 is a pairing outcome rather than a tool failure, so callers can catch it
        // separately.
        if (result.ExitCode == 1)
            throw new Pribeno.Core.Engines.NoValidPairingException(
                result.ExitCodeMeaning + " | " + result.StdErr.Trim());
        if (result.ExitCode != 0)
            throw new InvalidOperationException(
                $"bbpPairings -p exited with code {result.ExitCode} ({result.ExitCodeMeaning}). " +
                $"stderr: {result.StdErr.Trim()}");
        // The file is read only after exit 0, so a stale outPath from an earlier run is never
        // parsed after a failure.
        return ReadPairs(outPath);
    }

    /// <summary>
    /// Verify pairing(s) in <paramref name="trfPath"/> against bbpPairings' checks.
    /// Returns success if all configured checks pass; non-zero exit otherwise.
    /// </summary>
    public static BbpResult Check(string trfPath, BbpSystem system = BbpSystem.Dutch,
        string? checklistPath = null, string? binary = null)
    {
        binary ??= BbpBinaryLocator.Require();
        var args = new List<string> { SystemArg(system), trfPath, "-c" };
        // "--checklist" and its path are added together as two argument list entries.
        if (checklistPath is not null) { args.Add("--checklist"); args.Add(checklistPath); }
        return Run(args, binary);
    }

    /// <summary>
    /// Generate a complete synthetic swiss tournament from scratch using bbpPairings'
    /// built-in generator -- hand it a config (or rely on the defaults) and an
    /// optional seed, get back a TRF on disk.
    /// </summary>
    /// <param name="outputTrfPath">Path bbpPairings writes the generated TRF to.</param>
    /// <param name="system">Pairing system. Defaults to Dutch.</param>
    /// <param name="configPath">Optional config file.</param>
    /// <param name="seed">Optional --seed for reproducible runs.</param>
    /// <param name="binary">Override path to the bbpPairings binary.</param>
    public static BbpResult Generate(
        string outputTrfPath,
        BbpSystem system = BbpSystem.Dutch,
        string? configPath = null,
        int? seed = null,
        string? binary = null)
    {
        binary ??= BbpBinaryLocator.Require();
        // If a config path is given, it must come right after --dev-generate and before -g.
        var args = new List<string> { SystemArg(system), "--dev-generate" };
        if (configPath is not null) args.Add(configPath);
        args.Add("-g");
        args.Add(outputTrfPath);
        if (seed is not null) { args.Add("--seed"); args.Add(seed.Value.ToString()); }

        // The output path is recorded even on failure, so callers should check Success before
        // reading the file.
        var result = Run(args, binary) with { OutputPath = outputTrfPath };
        return result;
    }

    /// <summary>
    /// Run bbpPairings with the supplied arguments. Stdout/stderr are captured;
    /// the call blocks up to <paramref name="timeoutMs"/>.
    /// </summary>
    public static BbpResult Run(IEnumerable<string> args, string? binary = null,
        int timeoutMs = DefaultTimeoutMs)
    {
        binary ??= BbpBinaryLocator.Require();
        var psi = new ProcessStartInfo
        {
            FileName = binary,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each entry separately, so paths with spaces need no manual escaping.
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var proc = Process.Start(psi)
            ?? throw new InvalidOperationException("Process.Start returned null.");

        // Both pipes are drained before waiting; otherwise a full pipe buffer blocks the child and
        // the wait times out.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = proc.StandardError.ReadToEndAsync();

        if (!proc.WaitForExit(timeoutMs))
        {
            // A kill failure, for example because the process has already exited, is ignored; the
            // timeout is still reported.
            try { proc.Kill(entireProcessTree: true); } catch { }
            throw new InvalidOperationException(
                $"bbpPairings did not exit within {timeoutMs / 1000}s and was killed.");
        }
        var stdout = stdoutTask.GetAwaiter().GetResult();
        var stderr = stderrTask.GetAwaiter().GetResult();
        return new BbpResult(proc.ExitCode, stdout, stderr, OutputPath: null);
    }

    /// <summary>
    /// Unknown values silently fall back to Dutch.
    /// </summary>
    private static string SystemArg(BbpSystem s) => s switch
    {
        BbpSystem.Dutch => "--dutch",
        BbpSystem.Burstein => "--burstein",
        _ => "--dutch",
    };

    private static List<(int white, int black)> ReadPairs(string path)
    {
        var lines = File.ReadAllLines(path);
        if (lines.Length == 0) throw new InvalidOperationException("Empty pairings output.");
        // The first line holds the pair count; pair lines follow. Throws on a non-numeric header.
        int n = int.Parse(lines[0]);
        var result = new List<(int, int)>(n);
        // Stops at the count or at end of file, whichever comes first, so a short file gives fewer
        // pairs.
        for (int i = 1; i <= n && i < lines.Length; i++)
        {
            var parts = lines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int white = int.Parse(parts[0]);
            // A line with a single number is a bye, stored with black 0.
            int black = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            result.Add((white, black));
        }
        return result;
    }
}
