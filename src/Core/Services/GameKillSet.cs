using System;
using System.Collections.Generic;

namespace mimeNo.Core.Services;

/// <summary>
/// Single source of truth for which processes count as games for the fleet
/// "stop game" command: a process whose name is in the library's list of names,
/// or whose image lies inside a game library root (Steam's steamapps\common\ or
/// the group's gamesDirectory).
/// </summary>
public static class GameKillSet
{
    /// <summary>The Steam library root: every installed Steam title lives in
    /// steamapps\common\.</summary>
    private const string SteamGames = @"\steamapps\common\";

    /// <summary>True when <paramref name="processName"/> is a known member of
    /// <paramref name="libraryNames"/>, or when
    /// <paramref name="imagePath"/> lies inside a game library root.</summary>
    public static bool IsGameProcess(string? processName,
                                     string? imagePath,
                                     ICollection<string>? libraryNames,
                                     string? gamesDirectory)
    {
        // The name list is checked first. A name match decides without looking at the path.
        if (!string.IsNullOrWhiteSpace(processName) && libraryNames is not null)
        {
            foreach (var name in libraryNames)
                if (string.Equals(name, processName, StringComparison.OrdinalIgnoreCase))
                    return true;
        }
        return IsGamePath(imagePath, gamesDirectory);
    }

    /// <summary>True when the image path lies in either game library root: the Steam
    /// library, or the group's gamesDirectory.</summary>
    public static bool IsGamePath(string? imagePath, string? gamesDirectory)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return false;
        // Matches a Steam library on any drive or folder, e.g.
        // D:\SteamLibrary\steamapps\common\X\x.exe.
        if (imagePath.Contains(SteamGames, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.IsNullOrWhiteSpace(gamesDirectory)) return false;
        try
        {
            var root = System.IO.Path.GetFullPath(gamesDirectory).TrimEnd('\\');
            // A drive root trims to "C:" and fails the length test, so a whole drive never counts
            // as a library. The added backslash stops D:\Games from matching D:\Games2.
            return root.Length > 3 &&
                   imagePath.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
