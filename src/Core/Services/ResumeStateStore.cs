using System.Text.Json;
using System.Text.Json.Serialization;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// The games in play during the current billing session, kept on disk so that after an agent
/// restart or a reconnect the player can be offered Continue for them. GameTracker adds a game
/// when its process starts and removes it when the game ends normally; the end of the session
/// clears the list. Stored as a small JSON file in %LocalAppData%\daldaRel.
/// </summary>
public sealed class ResumeStateStore
{
    private sealed class Entry
    {
        [JsonPropertyName("sessionId")] public string SessionId { get; set; } = "";
        [JsonPropertyName("gameId")] public string GameId { get; set; } = "";
        [JsonPropertyName("addedAtUtc")] public DateTime AddedAtUtc { get; set; }
    }

    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "resume-games.json");
    private readonly object _lock = new();

    /// <summary>Records that <paramref name="gameId"/> is being played in <paramref name="sessionId"/>.</summary>
    public void AddGame(string sessionId, string gameId)
    {
        lock (_lock)
        {
            var entries = Load();
            // One entry per game: a relaunch refreshes its time and session.
            entries.RemoveAll(e => string.Equals(e.GameId, gameId, StringComparison.OrdinalIgnoreCase));
            entries.Add(new Entry { SessionId = sessionId, GameId = gameId, AddedAtUtc = DateTime.UtcNow });
            Save(entries);
        }
    }

    /// <summary>The game ended normally: nothing to resume for it.</summary>
    public void RemoveGame(string gameId)
    {
        lock (_lock)
        {
            var entries = Load();
            if (entries.RemoveAll(e => string.Equals(e.GameId, gameId, StringComparison.OrdinalIgnoreCase)) > 0)
                Save(entries);
        }
    }

    /// <summary>The session ended: forget every game.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch (Exception ex) { AgentLogger.Debug($"ResumeStateStore clear: {ex.Message}"); }
        }
    }

    /// <summary>Drops the games of any session other than <paramref name="sessionId"/>.</summary>
    public void ReconcileSession(string sessionId)
    {
        lock (_lock)
        {
            var entries = Load();
            var dropped = entries.RemoveAll(e => !string.Equals(e.SessionId, sessionId, StringComparison.OrdinalIgnoreCase));
            if (dropped == 0) return;
            Save(entries);
            AgentLogger.Info($"Resume list: dropped {dropped} game(s) of an earlier session.");
        }
    }

    /// <summary>The games of <paramref name="sessionId"/> added within <paramref name="maxAge"/>, newest first.</summary>
    public IReadOnlyList<string> GetResumeGameIds(string sessionId, TimeSpan maxAge)
    {
        lock (_lock)
        {
            var since = DateTime.UtcNow - maxAge;
            return Load()
                .Where(e => string.Equals(e.SessionId, sessionId, StringComparison.OrdinalIgnoreCase) && e.AddedAtUtc >= since)
                .OrderByDescending(e => e.AddedAtUtc)
                .Select(e => e.GameId)
                .ToList();
        }
    }

    private List<Entry> Load()
    {
        try
        {
            if (!File.Exists(_path)) return new List<Entry>();
            return JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_path)) ?? new List<Entry>();
        }
        catch (Exception ex)
        {
            // A damaged file only loses the Continue offer; it is replaced on the next write.
            AgentLogger.Warn($"ResumeStateStore: unreadable state file, starting empty — {ex.Message}");
            return new List<Entry>();
        }
    }

    private void Save(List<Entry> entries)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written beside the file and moved over it, so a crash mid-write keeps the old list.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(entries));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) { AgentLogger.Warn($"ResumeStateStore: could not save — {ex.Message}"); }
    }
}
