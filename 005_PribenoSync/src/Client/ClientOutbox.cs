using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Pribeno.Sync.Protocol;

namespace Pribeno.Sync.Client;

/// <summary>
/// Offline-Queue der vom Client erfassten Ergebnisse. Überlebt Client- und Host-Neustarts:
/// Ergebnisse entstehen auf dem Client, ein Host-Ausfall darf sie nicht vernichten.
/// <c>eventId</c> ist vor dem ersten Sendeversuch fest und dauerhaft.
/// </summary>
public sealed class ClientOutbox
{
    /// <summary>
    /// Guards _items against concurrent Add, Remove and reads; Persist runs only while this lock is
    /// held.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _path;
    private List<ResultSubmitPayload> _items;

    public ClientOutbox(string path)
    {
        _path = path;
        _items = Load();
    }

    /// <summary>Standardpfad unter <c>%APPDATA%/Pribeno/sync</c>, je Turnier eine Datei.</summary>
    public static string DefaultPath(string tournamentUid)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Pribeno", "sync");
        Directory.CreateDirectory(dir);
        // Keeps only letters and digits so the tournament id cannot add separators or ".." to the
        // path; an id with none of them yields "outbox-.json".
        var safe = new string(tournamentUid.Where(char.IsLetterOrDigit).ToArray());
        return Path.Combine(dir, $"outbox-{safe}.json");
    }

    public int Count { get { lock (_lock) return _items.Count; } }

    public IReadOnlyList<ResultSubmitPayload> Pending
    {
        // Returns a copy so callers can iterate while other threads add or remove entries.
        get { lock (_lock) return _items.ToList(); }
    }

    public void Add(ResultSubmitPayload submit)
    {
        lock (_lock)
        {
            // A resend of the same eventId is ignored, so the file never holds duplicates.
            if (_items.Any(i => i.EventId == submit.EventId))
                return;
            _items.Add(submit);
            Persist();
        }
    }

    /// <summary>Streicht einen bestätigten Eintrag.</summary>
    public bool Remove(string eventId)
    {
        lock (_lock)
        {
            var removed = _items.RemoveAll(i => i.EventId == eventId);
            if (removed > 0)
                Persist();
            return removed > 0;
        }
    }

    /// <summary>
    /// Missing or unreadable file yields an empty queue; a JSON "null" also becomes empty.
    /// </summary>
    private List<ResultSubmitPayload> Load()
    {
        try
        {
            if (!File.Exists(_path))
                return new List<ResultSubmitPayload>();
            return JsonSerializer.Deserialize<List<ResultSubmitPayload>>(File.ReadAllText(_path))
                   ?? new List<ResultSubmitPayload>();
        }
        catch (Exception)
        {
            // Defekte Queue: lieber neu anfangen als crashen.
            return new List<ResultSubmitPayload>();
        }
    }

    private void Persist()
    {
        // Writing to a side file and then moving it over the target keeps the old queue intact if
        // the write fails.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_items));
        File.Move(tmp, _path, overwrite: true);
    }
}
