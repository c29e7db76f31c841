/*
 * Keeps per-user sync settings in a folder under the roaming application data directory: a GUID
 * client id in a text file and the last connection parameters as JSON. Failures fall back to a
 * fresh id, to null, or to skipping the write, rather than throwing.
 */
using System.IO;
using System.Text.Json;

namespace Pribeno.WPF.Services.Sync;

/// <summary>
/// Per-user persistent sync identity: a stable client id and the last connection parameters.
/// </summary>
internal static class SyncClientIdentity
{
    private static string Dir
    {
        get
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Pribeno", "sync");
            // This runs on every access, so callers can write into the folder without first
            // checking that it exists.
            Directory.CreateDirectory(d);
            return d;
        }
    }

    public static string ClientId
    {
        get
        {
            string path = Path.Combine(Dir, "client-id.txt");
            try
            {
                if (File.Exists(path))
                {
                    string v = File.ReadAllText(path).Trim();
                    // A file whose trimmed text is not a GUID is treated as missing and is
                    // overwritten with a new id.
                    if (Guid.TryParse(v, out _)) return v;
                }
                string id = Guid.NewGuid().ToString();
                File.WriteAllText(path, id);
                return id;
            }
            catch (IOException)
            {
                // When the file cannot be read or written, the id is not stored, so each such call
                // yields a different id.
                return Guid.NewGuid().ToString();
            }
        }
    }

    public sealed record LastConnection(string Host, int Port, string Token, string JoinCode, string Name);

    private static string LastPath => Path.Combine(Dir, "last-connection.json");

    public static LastConnection? LoadLast()
    {
        try
        {
            if (!File.Exists(LastPath)) return null;
            // Any failure, including malformed JSON, returns null, just as if nothing had been
            // saved.
            return JsonSerializer.Deserialize<LastConnection>(File.ReadAllText(LastPath));
        }
        catch (Exception) { return null; }
    }

    public static void SaveLast(LastConnection connection)
    {
        // Only IOException is ignored, and each save replaces the whole file.
        try { File.WriteAllText(LastPath, JsonSerializer.Serialize(connection)); }
        catch (IOException) { /* not critical */ }
    }
}
