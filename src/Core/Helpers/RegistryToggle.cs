using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace mimeNo.Core.Helpers;

/// <summary>
/// Per-user registry values the kiosk lockdown switches on (policy DWORDs under HKCU). The value
/// each one had before is written to disk BEFORE the registry is touched, so a run that dies with
/// the lockdown applied can be undone by the next start (<see cref="TryRestorePersisted"/>).
/// </summary>
public static class RegistryToggle
{
    private static readonly object _lock = new();
    private static List<Entry>? _entries;

    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "daldaRel", "runtime", "registry-toggles.json");

    private sealed class Entry
    {
        [JsonPropertyName("subKey")] public string SubKey { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        /// <summary>The DWORD the value held before the first change; null = the value did not exist.</summary>
        [JsonPropertyName("previous")] public int? Previous { get; set; }
    }

    /// <summary>
    /// Writes a DWORD under HKCU\<paramref name="subKey"/>, remembering the value it replaces the
    /// first time. False when the value could not be written.
    /// </summary>
    public static bool Set(string subKey, string name, int value)
    {
        lock (_lock)
        {
            try
            {
                var entries = Load();
                if (!entries.Any(e => Same(e, subKey, name)))
                {
                    int? previous;
                    using (var read = Registry.CurrentUser.OpenSubKey(subKey))
                        previous = read?.GetValue(name) is int old ? old : null;
                    entries.Add(new Entry { SubKey = subKey, Name = name, Previous = previous });
                    Save(entries);
                }

                using var key = Registry.CurrentUser.CreateSubKey(subKey, writable: true);
                key.SetValue(name, value, RegistryValueKind.DWord);
                return true;
            }
            catch (Exception ex)
            {
                AgentLogger.Warn($"RegistryToggle: could not set HKCU\\{subKey}\\{name}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>Puts one value back as it was before <see cref="Set"/> first changed it.</summary>
    public static void Restore(string subKey, string name)
    {
        lock (_lock)
        {
            var entries = Load();
            var entry = entries.FirstOrDefault(e => Same(e, subKey, name));
            if (entry == null) return;
            if (RestoreOne(entry))
            {
                entries.Remove(entry);
                Save(entries);
            }
        }
    }

    /// <summary>Puts every changed value back and forgets them.</summary>
    public static void RestoreAll()
    {
        lock (_lock)
        {
            var entries = Load();
            // A value that cannot be written back stays recorded for the next attempt.
            entries.RemoveAll(RestoreOne);
            Save(entries);
        }
    }

    /// <summary>
    /// Startup: undoes values a previous run left switched (it crashed or was killed with the
    /// lockdown on). Never throws.
    /// </summary>
    public static void TryRestorePersisted()
    {
        try
        {
            int count;
            lock (_lock) count = Load().Count;
            if (count == 0) return;
            RestoreAll();
            AgentLogger.Info($"RegistryToggle: restored {count} registry value(s) left switched by a previous run.");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("RegistryToggle restore failed: " + ex.Message);
        }
    }

    private static bool RestoreOne(Entry e)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(e.SubKey, writable: true);
            if (key == null) return true;   // nothing left to undo
            if (e.Previous is int old) key.SetValue(e.Name, old, RegistryValueKind.DWord);
            else key.DeleteValue(e.Name, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"RegistryToggle: could not restore HKCU\\{e.SubKey}\\{e.Name}: {ex.Message}");
            return false;
        }
    }

    private static bool Same(Entry e, string subKey, string name)
        => string.Equals(e.SubKey, subKey, StringComparison.OrdinalIgnoreCase)
           && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase);

    private static List<Entry> Load()
    {
        if (_entries != null) return _entries;
        var list = new List<Entry>();
        try
        {
            if (File.Exists(StatePath))
                list = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(StatePath)) ?? list;
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("RegistryToggle: state file unreadable: " + ex.Message);
        }
        return _entries = list;
    }

    private static void Save(List<Entry> entries)
    {
        var path = StatePath;
        if (entries.Count == 0)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(entries));
    }
}
