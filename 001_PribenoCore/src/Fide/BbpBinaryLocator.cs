using System;
using System.IO;
using System.Linq;

namespace Pribeno.Core.Fide;

/// <summary>
/// Locate the bbpPairings binary.
///
/// Order of precedence: explicit env var → sub folder of the application base
/// directory → the application base directory itself. Throws a clear error if
/// nothing matches.
/// </summary>
public static class BbpBinaryLocator
{
    public const string EnvVar = "PRIBENO_BBP_PATH";

    /// <summary>Returns the resolved binary path, or null if not found.</summary>
    public static string? Locate()
    {
        // 1. Env var wins (CI, locked-down environments).
        var env = Environment.GetEnvironmentVariable(EnvVar);
        // A set but nonexistent path is ignored, and the search continues with the base-directory
        // candidates.
        if (!string.IsNullOrEmpty(env) && File.Exists(env))
            return env;

        // 2. Below or next to the application.
        var baseDir = AppContext.BaseDirectory;
        // The name has no extension, so a Windows binary must be named exactly this or be given
        // through the env var.
        string[] candidates =
        [
            Path.Combine(baseDir, "bin", "bbpPairings"),
            Path.Combine(baseDir, "bbpPairings"),
        ];

        // The first existing candidate wins, so bin/ shadows the copy next to the application.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Locate or throw with a friendly message.</summary>
    public static string Require()
        => Locate()
            ?? throw new FileNotFoundException(
                $"bbpPairings binary not found. Set {EnvVar} or place it at: " +
                $"$BASEDIR/bin/bbpPairings, $BASEDIR/bbpPairings.");
}
