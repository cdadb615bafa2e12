using System.Security.Cryptography;
using System.Text;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// Cache of successfully-typed AdminPins. Protected actions that arrive
/// without a PIN can be authorized against a PIN entered earlier, so the
/// human does not have to type it a second time.
///
/// Stored as salted PBKDF2-HMAC-SHA256 digests in
/// ProgramData\daldaRel\Agent\adminpins.dat, never in plaintext.
/// </summary>
public static class AdminPinCache
{
    private const int MaxEntries = 5;
    private const int Pbkdf2Iterations = 100_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "daldaRel", "Agent", "adminpins.dat");

    /// <summary>Record a PIN to match future no-PIN protected actions. The list
    /// is capped at a handful of entries, newest first.</summary>
    public static void Remember(string pin)
    {
        // Blank or whitespace-only PINs are never cached, and Verify rejects them as well.
        if (string.IsNullOrWhiteSpace(pin)) return;
        try
        {
            lock (_lock)
            {
                var entries = Load();
                // Each entry has its own salt, so duplicates can only be found by rehashing. A PIN
                // that is already cached keeps its position and is not moved to the front.
                if (entries.Any(e => EntryMatches(e, pin))) return;      // already cached
                // Newest entries go first, so trimming from the end evicts the oldest.
                entries.Insert(0, MakeEntry(pin));
                while (entries.Count > MaxEntries) entries.RemoveAt(entries.Count - 1);
                Save(entries);
            }
        }
        catch (Exception ex) { AgentLogger.Warn($"AdminPinCache.Remember failed: {ex.Message}"); }
    }

    /// <summary>True if any cached entry matches the attempted PIN.</summary>
    public static bool Verify(string pin)
    {
        if (string.IsNullOrWhiteSpace(pin)) return false;
        try
        {
            lock (_lock)
            {
                // Every entry is checked even after a match, so the work does not depend on which
                // entry matched.
                var match = false;
                foreach (var e in Load())
                    if (EntryMatches(e, pin)) match = true;
                return match;
            }
        }
        catch (Exception ex) { AgentLogger.Debug($"AdminPinCache.Verify failed: {ex.Message}"); return false; }
    }

    /// <summary>Forget all cached PINs.</summary>
    public static void Clear()
    {
        try { lock (_lock) { if (File.Exists(FilePath)) File.Delete(FilePath); } }
        catch (Exception ex) { AgentLogger.Debug($"AdminPinCache.Clear failed: {ex.Message}"); }
    }

    private static string MakeEntry(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, HashBytes);
        // Each entry gets a fresh salt. A line is 32 hex characters, a colon, then 64 hex
        // characters.
        return Convert.ToHexString(salt) + ":" + Convert.ToHexString(hash);
    }

    private static bool EntryMatches(string entry, string pin)
    {
        var parts = entry.Split(':');
        if (parts.Length != 2) return false;
        byte[] salt, expected;
        // A malformed line counts as non-matching instead of failing the whole lookup.
        try { salt = Convert.FromHexString(parts[0]); expected = Convert.FromHexString(parts[1]); }
        catch { return false; }
        // A wrong-length digest is rejected before paying for the key derivation.
        if (expected.Length != HashBytes) return false;
        var actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, HashBytes);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static List<string> Load()
    {
        var path = FilePath;
        if (!File.Exists(path)) return new List<string>();
        return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
    }

    private static void Save(List<string> entries)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, entries);
    }

    private static readonly object _lock = new object();
}
