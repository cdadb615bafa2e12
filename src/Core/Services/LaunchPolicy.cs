using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// Decides whether a target named by the server's library or a Quick Apps tile may be started:
/// an executable by the folder it lives in (allowed roots, denied roots), a URI by its scheme
/// (the configured allow-list; shell schemes never). The roots, the schemes and the elevation
/// switch come from the config through <see cref="Configure"/> and are re-read on every check.
/// With <see cref="Enforce"/> off a refusal is only reported: the verdict carries
/// <see cref="Verdict.NotEnforced"/> and <see cref="IsAllowed"/> lets it through.
/// </summary>
public static class LaunchPolicy
{
    /// <summary>The outcome of a check. A refusal the policy only reports carries <see cref="NotEnforced"/>.</summary>
    [Flags]
    public enum Verdict
    {
        /// <summary>Inside an allowed root, or a URI with an allowed scheme.</summary>
        Allowed = 0,
        /// <summary>Outside every allowed root while the roots are not enforced: it launches, with a warning.</summary>
        AllowedOutsideRoots = 1,
        /// <summary>Outside every allowed root while the roots are enforced.</summary>
        DeniedOutsideRoots = 2,
        /// <summary>Inside a denied root (the denylist).</summary>
        DeniedRoot = 4,
        /// <summary>A URI whose scheme is not on the allow-list.</summary>
        DeniedScheme = 8,
        /// <summary>A shell scheme (file:, shell:, script…), refused even when listed.</summary>
        DeniedShellScheme = 16,
        /// <summary>Not a full path, or not a URI.</summary>
        DeniedInvalid = 32,
        /// <summary>Set on a refusal that is reported but not enforced.</summary>
        NotEnforced = 0x100,
    }

    /// <summary>
    /// The folders an executable is judged by. <paramref name="Denied"/> wins over
    /// <paramref name="Allowed"/>; outside both, <paramref name="Enforced"/> decides.
    /// <paramref name="Label"/> names the set in log lines (null: "launch roots").
    /// </summary>
    public sealed record Roots(IReadOnlyList<string> Allowed, IReadOnlyList<string> Denied, bool Enforced, string? Label);

    /// <summary>Schemes that hand the string to a shell or a script host: never launched.</summary>
    private static readonly HashSet<string> ShellSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "file", "shell", "javascript", "vbscript", "ms-msdt", "search-ms",
    };

    private static Func<Roots>? _roots;
    private static Func<IEnumerable<string>?>? _schemes;
    private static Func<bool>? _serverElevatedLaunch;

    /// <summary>When false (the default) refusals are reported and the target still launches.</summary>
    public static bool Enforce { get; set; }

    /// <summary>Sets where the roots, the URI schemes and the elevation switch come from.</summary>
    public static void Configure(Func<Roots> roots, Func<IEnumerable<string>?> uriSchemes, Func<bool> serverElevatedLaunch)
    {
        _roots = roots;
        _schemes = uriSchemes;
        _serverElevatedLaunch = serverElevatedLaunch;
    }

    /// <summary>
    /// The roots of a Windows station: allowed are the games folder, every Steam library and
    /// the configured roots; denied are the Windows folder and the places a download or a
    /// temporary file lands (temp folders, Downloads).
    /// </summary>
    public static Roots BuildWindowsRoots(string? gamesDirectory, IReadOnlyList<string>? steamLibraries,
                                          IEnumerable<string>? configuredRoots, bool rootsEnforced)
    {
        var allowed = new List<string>();
        AddRoot(allowed, gamesDirectory);
        foreach (var lib in steamLibraries ?? Array.Empty<string>()) AddRoot(allowed, lib);
        foreach (var r in configuredRoots ?? Array.Empty<string>()) AddRoot(allowed, r);

        var denied = new List<string>();
        AddRoot(denied, Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        AddRoot(denied, Path.GetTempPath());
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(profile)) AddRoot(denied, Path.Combine(profile, "Downloads"));
        return new Roots(allowed, denied, rootsEnforced, "LaunchAllowedRoots");
    }

    /// <summary>
    /// The configured roots. Before <see cref="Configure"/>, or when the roots cannot be built,
    /// no folder is allowed and the roots are enforced.
    /// </summary>
    public static Roots ConfiguredRoots()
    {
        try
        {
            if (_roots?.Invoke() is { } roots) return roots;
        }
        catch (Exception ex) { AgentLogger.Warn($"LaunchPolicy: building the launch roots failed — {ex.Message}"); }
        return new Roots(Array.Empty<string>(), Array.Empty<string>(), true, "unconfigured roots");
    }

    /// <summary>Whether a library game marked RequiresAdmin may be started elevated (AllowServerElevatedLaunch).</summary>
    public static bool ServerElevatedLaunchAllowed()
    {
        try { return _serverElevatedLaunch?.Invoke() ?? false; }
        catch { return false; }
    }

    /// <summary>Checks an executable against the configured roots, enforced as <see cref="Enforce"/> says.</summary>
    public static Verdict CheckExecutable(string? path) => CheckExecutable(path, ConfiguredRoots(), null, Enforce);

    /// <summary>
    /// Checks an executable against <paramref name="roots"/>. <paramref name="enforce"/> false
    /// turns a refusal into a reported one. With a <paramref name="context"/> a refusal is also
    /// noted here (see <see cref="NoteIfDenied"/>).
    /// </summary>
    public static Verdict CheckExecutable(string? path, Roots roots, string? context, bool enforce)
    {
        var verdict = Judge(path, roots);
        if (verdict is not (Verdict.Allowed or Verdict.AllowedOutsideRoots) && !enforce)
            verdict |= Verdict.NotEnforced;
        if (context is not null) NoteIfDenied(verdict, context, path ?? "");
        return verdict;
    }

    /// <summary>Checks a URI's scheme against LaunchAllowedUriSchemes, enforced as <see cref="Enforce"/> says.</summary>
    public static Verdict CheckUri(string? uri)
    {
        var verdict = JudgeUri(uri);
        if (verdict != Verdict.Allowed && !Enforce) verdict |= Verdict.NotEnforced;
        return verdict;
    }

    /// <summary>Whether the target may be started.</summary>
    public static bool IsAllowed(Verdict verdict) =>
        verdict is Verdict.Allowed or Verdict.AllowedOutsideRoots || verdict.HasFlag(Verdict.NotEnforced);

    /// <summary>A short reason for log lines.</summary>
    public static string Describe(Verdict verdict)
    {
        var reason = (verdict & ~Verdict.NotEnforced) switch
        {
            Verdict.Allowed => "allowed",
            Verdict.AllowedOutsideRoots => "allowed outside the launch roots",
            Verdict.DeniedOutsideRoots => "outside the allowed launch roots",
            Verdict.DeniedRoot => "inside a denied folder",
            Verdict.DeniedScheme => "URI scheme not in LaunchAllowedUriSchemes",
            Verdict.DeniedShellScheme => "shell URI scheme",
            Verdict.DeniedInvalid => "not a full path or URI",
            var other => other.ToString(),
        };
        return verdict.HasFlag(Verdict.NotEnforced) ? reason + " (policy not enforced)" : reason;
    }

    /// <summary>
    /// Logs a refusal. A reported-only refusal is a warning, since the target launches anyway;
    /// an enforced one is left to the caller's own REFUSED line and only noted at debug level.
    /// </summary>
    public static void NoteIfDenied(Verdict verdict, string context, string target)
    {
        if (verdict.HasFlag(Verdict.NotEnforced))
            AgentLogger.Warn($"LaunchPolicy: {context} would be refused — {Describe(verdict)}: {target}");
        else if (!IsAllowed(verdict))
            AgentLogger.Debug($"LaunchPolicy: {context} refused — {Describe(verdict)}: {target}");
    }

    private static Verdict Judge(string? path, Roots roots)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return Verdict.DeniedInvalid;
        string full;
        // GetFullPath collapses ".." so a path cannot climb out of a root it names.
        try { full = Path.GetFullPath(path); }
        catch { return Verdict.DeniedInvalid; }
        if (roots.Denied.Any(r => IsUnder(full, r))) return Verdict.DeniedRoot;
        if (roots.Allowed.Any(r => IsUnder(full, r))) return Verdict.Allowed;
        if (roots.Enforced) return Verdict.DeniedOutsideRoots;
        AgentLogger.Debug($"LaunchPolicy: {full} is outside {roots.Label ?? "launch roots"}.");
        return Verdict.AllowedOutsideRoots;
    }

    private static Verdict JudgeUri(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) return Verdict.DeniedInvalid;
        var colon = uri.IndexOf(':');
        // A scheme needs two characters at least, so a drive path ("C:\…") is not a URI.
        if (colon < 2) return Verdict.DeniedInvalid;
        var scheme = uri[..colon];
        if (!char.IsAsciiLetter(scheme[0]) || !scheme.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.'))
            return Verdict.DeniedInvalid;
        if (ShellSchemes.Contains(scheme)) return Verdict.DeniedShellScheme;

        IEnumerable<string>? listed;
        try { listed = _schemes?.Invoke(); }
        catch { listed = null; }
        // Entries may be written as "steam", "steam:" or "steam://".
        var allowed = (listed ?? Array.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Any(s => string.Equals(s.Trim().TrimEnd('/').TrimEnd(':'), scheme, StringComparison.OrdinalIgnoreCase));
        return allowed ? Verdict.Allowed : Verdict.DeniedScheme;
    }

    private static void AddRoot(List<string> list, string? root)
    {
        if (string.IsNullOrWhiteSpace(root)) return;
        var expanded = Environment.ExpandEnvironmentVariables(root.Trim());
        if (!Path.IsPathFullyQualified(expanded)) return;
        try
        {
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(expanded));
            if (!list.Contains(full, StringComparer.OrdinalIgnoreCase)) list.Add(full);
        }
        catch { /* an unusable configured root is skipped */ }
    }

    private static bool IsUnder(string fullPath, string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        var r = Path.TrimEndingDirectorySeparator(root);
        if (!fullPath.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return false;
        // A drive root keeps its separator ("C:\"), so everything after it is inside.
        if (fullPath.Length == r.Length || IsSeparator(r[^1])) return true;
        // Otherwise the next character must be a separator, so "C:\Games-evil" is not under
        // "C:\Games".
        return IsSeparator(fullPath[r.Length]);
    }

    private static bool IsSeparator(char c) =>
        c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar;
}
