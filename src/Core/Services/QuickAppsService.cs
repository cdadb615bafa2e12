using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services {
    // Quick Apps on the launcher — club-configurable through the backend feed, with a
    // curated catalog of common apps as the offline default.
    //
    // Each catalog entry launches its brand .exe (found on disk, via App Paths or PATH);
    // Uri = documented fallback when the exe isn't on disk.
    public sealed class QuickAppsService {
        /// <summary>
        /// _gate guards _cache, _cacheUtc and _inflight together.
        /// </summary>
        private readonly object _gate = new();
        private List<QuickApp>? _cache;
        private DateTime _cacheUtc;
        private Task<List<QuickApp>>? _inflight;
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Array order is the shelf order of the offline default. Feed "known" targets match Id
        /// case-insensitively.
        /// </summary>
        private static readonly AppDef[] Catalog = {
            new("edge",    "Microsoft Edge", "Браузер",       "#2C8BE0",
                new[]{ @"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe", @"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe" },
                "microsoft-edge:"),
            new("chrome",  "Google Chrome",  "Браузер",       "#3B82F6",
                new[]{ @"%ProgramFiles%\Google\Chrome\Application\chrome.exe", @"%ProgramFiles(x86)%\Google\Chrome\Application\chrome.exe" },
                null),
            new("steam",   "Steam",          "Магазин игр",   "#1B4D6B",
                new[]{ @"%ProgramFiles(x86)%\Steam\steam.exe", @"%ProgramFiles%\Steam\steam.exe" },
                "steam://open/main"),
            new("discord", "Discord",        "Голосовой чат", "#5865F2",
                // Launching Discord.exe directly no-ops because it hands off to the per-user
                // Update.exe launcher. Launch Update.exe instead — it starts the installed
                // client (see Launch) and returns.
                new[]{ @"%LocalAppData%\Discord\Update.exe" },
                null),
            new("epic",    "Epic Games",     "Лаунчер",       "#2A2A2A",
                new[]{ @"%ProgramFiles(x86)%\Epic Games\Launcher\Portal\Binaries\Win64\EpicGamesLauncher.exe", @"%ProgramFiles%\Epic Games\Launcher\Portal\Binaries\Win64\EpicGamesLauncher.exe" },
                "com.epicgames.launcher://apps"),
            // OBS Studio — installer drops obs64.exe under Program Files\obs-studio; no stock URI.
            new("obs",     "OBS Studio",     "Запись",        "#2B2E3B",
                new[]{ @"%ProgramFiles%\obs-studio\bin\64bit\obs64.exe", @"%ProgramFiles(x86)%\obs-studio\bin\32bit\obs32.exe" },
                null),
            // Telegram — per-user Qt build installs to AppData\Telegram Desktop\Telegram.exe.
            new("telegram","Telegram",       "Мессенджер",    "#2AABEE",
                new[]{ @"%AppData%\Telegram Desktop\Telegram.exe" },
                null),
            // Mozilla Firefox — default path Program Files\Mozilla Firefox.
            new("firefox", "Mozilla Firefox", "Браузер",       "#E0651E",
                new[]{ @"%ProgramFiles%\Mozilla Firefox\firefox.exe" },
                null),
        };

        /// <summary>
        /// LaunchTarget is either a full exe path or a URI. IconPng is null when the feed supplies
        /// IconUrl or when extraction fails.
        /// </summary>
        public sealed record QuickApp(
            string Name,
            string Subtitle,
            byte[]? IconPng,
            string LaunchTarget,
            string AccentHex,
            string? Args = null,
            string? FallbackUri = null,
            string? IconUrl = null);

        private sealed record AppDef(
            string Id,
            string Name,
            string Subtitle,
            string AccentHex,
            string[] ExeCandidates,
            string? Uri);

        // Curated offline default: every catalog entry that resolves on this machine,
        // in catalog order.
        public List<QuickApp> Resolve() {
            // The probing runs synchronously on the caller's thread: file checks, registry and
            // PATH for each entry.
            var list = new List<QuickApp>();
            foreach (var def in Catalog) {
                var qa = ResolveDef(def, null, null, null);
                if (qa != null) list.Add(qa);
            }
            return list;
        }

        private readonly AgentApiClient? _api;

        /// <summary>
        /// Without an API client, every resolve returns the curated default.
        /// </summary>
        public QuickAppsService(AgentApiClient? api = null) => _api = api;

        /// <summary>Raised after a forced refresh resolves a new list.</summary>
        public event Action<List<QuickApp>>? AppsChanged;

        /// <summary>
        /// The launcher's shelf: the club's backend feed resolved against THIS machine's
        /// installs, or the curated <see cref="Resolve"/> default when the feed is unreachable.
        /// A result inside <see cref="CacheTtl"/> is served from memory; concurrent callers
        /// share one in-flight resolve. <paramref name="forceRefresh"/> (the Apps button)
        /// bypasses the cache and raises <see cref="AppsChanged"/> with the fresh list.
        /// </summary>
        public Task<List<QuickApp>> ResolveAsync(bool forceRefresh = false) {
            lock (_gate) {
                // A cached list younger than five minutes is returned as is. A forced refresh
                // skips this check.
                if (!forceRefresh && _cache != null && (DateTime.UtcNow - _cacheUtc) < CacheTtl)
                    return Task.FromResult(_cache);
                // Callers arriving while a resolve is running get that same task. A forced refresh
                // that joins a non-forced resolve already in flight raises no AppsChanged, because
                // notify is fixed when the task is created.
                if (_inflight != null) return _inflight;
                var task = ResolveAndCacheAsync(notify: forceRefresh);
                // A resolve that already finished on this thread has run its cleanup, so it is not kept.
                if (!task.IsCompleted) _inflight = task;
                return task;
            }
        }

        private async Task<List<QuickApp>> ResolveAndCacheAsync(bool notify) {
            try {
                List<QuickApp> list = await ResolveUncachedAsync();
                lock (_gate) { _cache = list; _cacheUtc = DateTime.UtcNow; }
                // This is raised outside the lock, on whichever thread finished the resolve.
                if (notify) AppsChanged?.Invoke(list);
                return list;
            } finally { lock (_gate) _inflight = null; }
        }

        private async Task<List<QuickApp>> ResolveUncachedAsync() {
            if (_api != null) {
                try {
                    var feed = await _api.GetAppsAsync();
                    if (feed != null) {
                        var mapped = MapFeed(feed);
                        // An empty mapped list means the feed entries are unresolvable here;
                        // the curated default is not substituted in that case.
                        mimeNo.Core.Helpers.AgentLogger.Info(
                            $"QuickApps: rendering {mapped.Count} club-configured app(s) from feed.");
                        return mapped;
                    }
                } catch (Exception ex) {
                    // Any exception from the feed, including a timeout, falls back to the curated
                    // list. A null feed takes the same fallback below.
                    mimeNo.Core.Helpers.AgentLogger.Debug(
                        "QuickApps feed failed, using curated default: " + ex.Message);
                }
            }
            mimeNo.Core.Helpers.AgentLogger.Info(
                "QuickApps: backend feed unavailable — using curated offline default.");
            // ОФЛАЙН-фолбэк — только когда бэк недоступен.
            return Resolve();
        }

        private List<QuickApp> MapFeed(AgentAppDto[] feed) {
            var list = new List<QuickApp>();
            // Active entries only, in the club's sort order.
            foreach (var dto in feed.Where(x => x.IsActive).OrderBy(x => x.SortOrder)) {
                var launch = dto.Launch;
                if (launch is null || string.IsNullOrWhiteSpace(launch.Target)) continue;
                // This default accent is for exe and uri tiles. Catalog tiles pass null instead
                // and fall back to the catalog's own accent.
                string accent = string.IsNullOrWhiteSpace(dto.Accent) ? "#2B2E3B" : dto.Accent!;

                // A missing Type is treated as "exe", and any unrecognised type also lands in the
                // default branch.
                switch ((launch.Type ?? "exe").Trim().ToLowerInvariant()) {
                    case "known": {
                        // Stable id → its catalog def; the feed's photo overrides the icon URL.
                        var def = Catalog.FirstOrDefault(d =>
                            string.Equals(d.Id, launch.Target.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (def is null)
                            AgentLogger.Debug($"QuickApps feed: unknown id '{launch.Target}'.");
                        else {
                            var qa = ResolveDef(def,
                                dto.Name, dto.Subtitle,
                                string.IsNullOrWhiteSpace(dto.Accent) ? null : dto.Accent);
                            // ResolveDef never sets IconUrl, so only the feed's URL can fill it.
                            // The extracted PNG is kept alongside.
                            if (qa != null) list.Add(qa with {
                                IconUrl = dto.IconUrl ?? qa.IconUrl
                            });
                        }
                        break;
                    }
                    case "uri": {
                        // The URI is not validated here. Launch applies the URI policy check
                        // before starting it. Name falls back to the raw target.
                        list.Add(new QuickApp(dto.Name ?? launch.Target, dto.Subtitle ?? string.Empty,
                                              null, launch.Target, accent,
                                              null, null, dto.IconUrl));
                        break;
                    }
                    default: {
                        var target = launch.Target.Trim();
                        // Path to an .exe directly, otherwise a bare name via App Paths/PATH,
                        // then a catalog id, then the feed's fallback URI.
                        string? exePath = ExpandSafe(target);
                        // Only a rooted path that exists is used as is. A relative path containing
                        // a separator is rejected by ResolveExeName too, so it can only match a
                        // catalog id or the fallback URI.
                        if (exePath != null && Path.IsPathRooted(exePath) && File.Exists(exePath)) {
                            list.Add(new QuickApp(dto.Name ?? Path.GetFileNameWithoutExtension(exePath),
                                                  dto.Subtitle ?? string.Empty,
                                                  dto.IconUrl is not null ? null
                                                      : TryIconPng(exePath),
                                                  exePath, accent,
                                                  launch.Args, launch.FallbackUri, dto.IconUrl));
                        } else {
                            string? exeName = ResolveExeName(target);
                            if (exeName != null)
                                list.Add(new QuickApp(dto.Name ?? Path.GetFileNameWithoutExtension(exeName),
                                                      dto.Subtitle ?? string.Empty,
                                                      dto.IconUrl is not null ? null
                                                          : TryIconPng(exeName),
                                                      exeName, accent,
                                                      launch.Args, launch.FallbackUri, dto.IconUrl));
                            else {
                                // Target is not an exe but may be an id from our Catalog —
                                // resolve it through ResolveDef (exe or URI fallback).
                                var def = Catalog.FirstOrDefault(d =>
                                    string.Equals(d.Id, target, StringComparison.OrdinalIgnoreCase));
                                if (def != null) {
                                    var qaFromDef = ResolveDef(def,
                                        dto.Name, dto.Subtitle,
                                        string.IsNullOrWhiteSpace(dto.Accent) ? null : dto.Accent);
                                    if (qaFromDef != null) {
                                        list.Add(qaFromDef with { IconUrl = dto.IconUrl ?? qaFromDef.IconUrl });
                                        // break leaves the switch, so a resolved catalog id never
                                        // also adds the fallback-URI tile below.
                                        break;
                                    }
                                }
                                // Exe missing → serve the feed's FallbackUri instead of dropping
                                // the tile with no launch path.
                                if (!string.IsNullOrWhiteSpace(launch.FallbackUri))
                                    list.Add(new QuickApp(dto.Name ?? "App", dto.Subtitle ?? string.Empty,
                                                          null, launch.FallbackUri!, accent,
                                                          null, null, dto.IconUrl));
                                else
                                    AgentLogger.Info(
                                        $"QuickApps: '{dto.Name ?? target}' not launchable here — target " +
                                        $"'{target}' is not a file, not on PATH/App Paths, not a known id, and no fallback URI was set.");
                            }
                        }
                        break;
                    }
                }
            }
            return list;
        }

        /// <summary>Shared catalog→QuickApp resolution for the default list and known ids.
        /// Exe-first (with its icon), then the catalog URI; null when nothing is present
        /// locally.</summary>
        private static QuickApp? ResolveDef(AppDef def,
            string? nameOverride, string? subtitleOverride, string? accentOverride) {
            string? exe = ResolveExe(def.ExeCandidates);
            // A catalog entry with no Uri drops out entirely when its exe is not found.
            if (exe == null && def.Uri == null) return null;
            byte[]? icon = exe != null ? TryIconPng(exe) : null;
            // When only the Uri is available it becomes the launch target itself, and FallbackUri
            // stays null.
            string launch = exe ?? def.Uri!;
            return new QuickApp(
                string.IsNullOrWhiteSpace(nameOverride) ? def.Name : nameOverride!,
                string.IsNullOrWhiteSpace(subtitleOverride) ? def.Subtitle : subtitleOverride!,
                icon, launch,
                string.IsNullOrWhiteSpace(accentOverride) ? def.AccentHex : accentOverride!);
        }

        /// <summary>Raised once every app we launched and tracked has exited.</summary>
        public event Action? AllAppsClosed;

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(uint dwProcessId);
        private const uint ASFW_ANY = 0xFFFFFFFF;

        /// <summary>
        /// Never throws. Refusals and start failures are only logged.
        /// </summary>
        public void Launch(QuickApp app) {
            try {
                // A process spawned from a click isn't guaranteed the foreground right to raise
                // its window over the launcher. Let any process take foreground.
                try { AllowSetForegroundWindow(ASFW_ANY); } catch { }
                // The target is checked by LaunchPolicy before anything is started.
                bool isExe = app.LaunchTarget.Contains('\\') || app.LaunchTarget.Contains('/')
                          || app.LaunchTarget.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                LaunchPolicy.Verdict verdict = isExe ? LaunchPolicy.CheckExecutable(app.LaunchTarget)
                                                     : LaunchPolicy.CheckUri(app.LaunchTarget);
                LaunchPolicy.NoteIfDenied(verdict, $"QuickApp '{app.Name}'", app.LaunchTarget);
                // A refused target starts nothing, and there is no fallback attempt.
                if (!LaunchPolicy.IsAllowed(verdict)) {
                    AgentLogger.Warn($"QuickApp '{app.Name}' REFUSED — {LaunchPolicy.Describe(verdict)}: {app.LaunchTarget}");
                    return;
                }
                // AllowedOutsideRoots still launches; it only warns.
                if (verdict == LaunchPolicy.Verdict.AllowedOutsideRoots)
                    AgentLogger.Warn($"QuickApp '{app.Name}' is outside LaunchAllowedRoots ({app.LaunchTarget}) — add its root to config.LaunchAllowedRoots before enabling LaunchRootsEnforced.");
                // Discord's Update.exe launcher starts the installed client only when
                // invoked with --processStart.
                if (app.LaunchTarget.EndsWith("Update.exe", StringComparison.OrdinalIgnoreCase)) {
                    Process.Start(new ProcessStartInfo {
                        FileName = app.LaunchTarget,
                        Arguments = "--processStart Discord.exe",
                        UseShellExecute = false
                    });
                    return;
                }
                Process? proc;
                // Exe missing on this machine but a fallback URI is set → launch the URI.
                if (isExe && !File.Exists(app.LaunchTarget)
                          && !string.IsNullOrWhiteSpace(app.FallbackUri)) {
                    LaunchPolicy.Verdict fv = LaunchPolicy.CheckUri(app.FallbackUri!);
                    LaunchPolicy.NoteIfDenied(fv, $"QuickApp '{app.Name}' fallback URI", app.FallbackUri!);
                    if (!LaunchPolicy.IsAllowed(fv)) {
                        AgentLogger.Warn($"QuickApp '{app.Name}' fallback URI REFUSED — {LaunchPolicy.Describe(fv)}: {app.FallbackUri}");
                        return;
                    }
                    Process.Start(new ProcessStartInfo(app.FallbackUri!) { UseShellExecute = true });
                    AgentLogger.Info("QuickApp launched via fallback URI: " + app.Name);
                    return;
                }
                if (isExe) {
                    if (string.Equals(Path.GetFileNameWithoutExtension(app.LaunchTarget), "steam",
                                      StringComparison.OrdinalIgnoreCase)) {
                        // Steam is started through the shell so an already running instance
                        // receives the request.
                        var psi = new ProcessStartInfo { FileName = app.LaunchTarget, UseShellExecute = true };
                        // Arguments are set only when the tile carries them, otherwise Steam
                        // starts bare.
                        if (!string.IsNullOrWhiteSpace(app.Args))
                            psi.Arguments = app.Args;
                        proc = Process.Start(psi);
                    } else {
                        // Other local exes start de-elevated, in the desktop user's context.
                        proc = DeElevatedLauncher.Start(app.LaunchTarget, app.Args, Path.GetDirectoryName(app.LaunchTarget));
                    }
                    // Only exe launches are tracked. URI launches are never counted, so
                    // AllAppsClosed does not wait on them.
                    TrackLaunched(proc);
                    BringAppToForeground(proc);
                } else {
                    // The shell resolves the URI's registered handler. The returned process, if
                    // any, is not tracked.
                    var uriPsi = new ProcessStartInfo { FileName = app.LaunchTarget, UseShellExecute = true };
                    if (!string.IsNullOrWhiteSpace(app.Args))
                        uriPsi.Arguments = app.Args;
                    proc = Process.Start(uriPsi);
                }
                AgentLogger.Info("QuickApp launched: " + app.Name);
            } catch (Exception ex) {
                AgentLogger.Warn("Launch app '" + app.Name + "' failed: " + ex.Message);
            }
        }

        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(nint hWnd);

        private readonly object _launchedLock = new();
        /// <summary>
        /// Guarded by _launchedLock. Holds only exe launches that returned a Process.
        /// </summary>
        private readonly List<Process> _launched = new();

        private void TrackLaunched(Process? proc) {
            if (proc == null) return;
            try {
                proc.EnableRaisingEvents = true;
                proc.Exited += OnLaunchedExited;
                lock (_launchedLock) _launched.Add(proc);
            } catch (Exception ex) {
                AgentLogger.Debug("QuickApp track failed: " + ex.Message);
            }
        }

        // Windows' focus-steal prevention silently ignores SetForegroundWindow from a background
        // process. Poll for up to 25 seconds for the launched app's window and raise it until it
        // has been foreground once.
        private static void BringAppToForeground(Process? proc)
        {
            if (proc == null) return;
            _ = Task.Run(async delegate
            {
                // At 400 ms per poll, the 25-second deadline allows about 62 attempts.
                DateTime   deadline     = DateTime.UtcNow + TimeSpan.FromSeconds(25);
                bool        everForeground = false;
                while (DateTime.UtcNow < deadline) {
                    IntPtr hwnd;
                    try {
                        // A process that cannot be queried ends the loop through the catch below.
                        if (proc.HasExited)
                            break;
                        // MainWindowHandle is cached by Process, so Refresh is needed to see a
                        // window that appeared after the previous poll.
                        proc.Refresh();
                        hwnd = proc.MainWindowHandle;
                    } catch {
                        break;                    // process gone — nothing to raise
                    }
                    if (hwnd != IntPtr.Zero && IsWindowVisible(hwnd)) {
                        if (GetForegroundWindow() == hwnd) {
                            everForeground = true;
                        } else if (everForeground) {
                            // Once the window has been foreground and the user moved elsewhere,
                            // stop, so focus is not pulled back from the user.
                            break;                    // it WAS foreground and the user walked away
                        } else {
                            try {
                                WinApiHelper.ForceForeground(hwnd);
                            } catch {
                                // next poll will retry
                            }
                        }
                    }
                    await Task.Delay(400);
                }
            });
        }

        private void OnLaunchedExited(object? sender, EventArgs e) {
            bool none;
            lock (_launchedLock) {
                // Every exited process is pruned, not just the sender. A process whose state
                // cannot be read counts as exited, so it cannot keep the list non-empty forever.
                _launched.RemoveAll(p => { try { return p.HasExited; } catch { return true; } });
                none = _launched.Count == 0;
            }
            if (none) {
                AgentLogger.Info("QuickApp: last launched app closed.");
                // The handler runs outside _launchedLock and on the exit-notification thread. A
                // throwing subscriber is logged, not propagated.
                try { AllAppsClosed?.Invoke(); } catch (Exception ex) { AgentLogger.Debug("AllAppsClosed handler: " + ex.Message); }
            }
        }

        private static string? ExpandSafe(string raw) {
            // A failed expansion returns null, so the caller treats the target as not a path.
            try { return Environment.ExpandEnvironmentVariables(raw); } catch { return null; }
        }

        // Resolve a bare executable name (no path, no slash) to a real file:
        //   1) App Paths — HKLM (64/32-bit) and HKCU \…\App Paths\<exe>
        //   2) every entry on PATH
        private static string? ResolveExeName(string name) {
            try {
                name = name.Trim().Trim('"');
                // Rejecting ':' also excludes drive paths and URIs, so only bare names reach the
                // registry and PATH probes.
                if (string.IsNullOrEmpty(name) || name.Contains('\\') || name.Contains('/') || name.Contains(':'))
                    return null;                                  // absolute/rooted → handled elsewhere
                // For example, "chrome" becomes "chrome.exe", while "chrome.exe" is left
                // unchanged.
                string exe = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";

                // Probing order is HKLM 64-bit, HKLM 32-bit, then HKCU. The first existing file
                // wins, and HKCU is read only in its 64-bit view.
                foreach ((RegistryHive hive, RegistryView view) in new[] {
                            (RegistryHive.LocalMachine, RegistryView.Registry64),
                            (RegistryHive.LocalMachine, RegistryView.Registry32),
                            (RegistryHive.CurrentUser, RegistryView.Registry64) }) {
                    try {
                        using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
                        using RegistryKey? key = root.OpenSubKey(
                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                        // App Paths stores the executable in the key's default (unnamed) value,
                        // which may be quoted or contain environment variables.
                        if (key?.GetValue(null) is string val && val.Length > 0) {
                            val = Environment.ExpandEnvironmentVariables(val.Trim().Trim('"'));
                            if (File.Exists(val)) return val;
                        }
                    } catch { /* hive/view unavailable on this OS — skip */ }
                }

                string[] dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
                    .Split(Path.PathSeparator, StringSplitOptions.None);
                foreach (string dir in dirs) {
                    try {
                        if (string.IsNullOrWhiteSpace(dir)) continue;
                        string full = Path.Combine(Environment.ExpandEnvironmentVariables(dir.Trim()), exe);
                        if (File.Exists(full)) return full;
                    } catch { }
                }
            } catch { }
            return null;
        }

        private static string? ResolveExe(string[] candidates) {
            // 1) any full-path candidates — cheap, checked first
            foreach (var c in candidates) {
                try {
                    string expanded = Environment.ExpandEnvironmentVariables(c);
                    if (File.Exists(expanded)) return expanded;
                } catch { }
            }
            // 2) discovery fallback — installs on another drive or folder are found by exe
            //    name through App Paths and PATH.
            foreach (var c in candidates) {
                string fileName = Path.GetFileNameWithoutExtension(c);
                // For example, "%LocalAppData%\Discord\Update.exe" becomes "Update", which
                // ResolveExeName turns back into "Update.exe".
                if (string.IsNullOrEmpty(fileName)) continue;
                string? found = ResolveExeName(fileName);
                if (found != null) return found;
            }
            return null;
        }

        private static byte[]? TryIconPng(string exePath) {
            try {
                // A missing or unreadable file, or an icon that cannot be converted, yields null,
                // and the tile is shown without embedded icon bytes.
                using var ico = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                if (ico == null) return null;
                using var bmp = ico.ToBitmap();
                using var ms  = new MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            } catch { return null; }
        }
    }
}
