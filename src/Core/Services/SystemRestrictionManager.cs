using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// Kiosk lockdown. While restrictions are enabled a low-level keyboard hook (on its own thread, so
/// a busy UI thread can never make Windows drop it) swallows the shortcuts that would take the
/// customer out of the kiosk:
///   Win keys (profile), Ctrl+Esc, Alt+Esc, Ctrl+Shift+Esc (profile), Alt+F4 (see <see cref="BlocksAltF4"/>),
///   Alt+Tab / Alt+Shift+Tab → the agent's own window switcher (SwitcherNext; arrows → SwitcherMove,
///   Enter or releasing Alt → SwitcherCommit, Esc → SwitcherCancel); nothing at all while locked.
/// System-wide chords (the kiosk window never has focus, so its accelerators can't be relied on):
///   Ctrl+Shift+Q → AgentStopRequested, Ctrl+Shift+U → AdminUnlockRequested.
/// The club's profile also switches per-user policies (Task Manager, registry editor, command
/// prompt, Run dialog, Control Panel) through <see cref="RegistryToggle"/>, undone on disable.
/// Also holds the offline admin (emergency) PIN and the local PIN lockout.
/// </summary>
public sealed class SystemRestrictionManager
{
    // ── PIN lockout rule ────────────────────────────────────────────
    /// <summary>Wrong PINs in a row that start a lockout.</summary>
    private const int MaxPinFailures = 5;
    /// <summary>The first lockout; each further one doubles, up to <see cref="MaxLockout"/>.</summary>
    private static readonly TimeSpan FirstLockout = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MaxLockout = TimeSpan.FromMinutes(15);

    /// <summary>Lockdown failing for this long in a row raises SustainedKioskDegrade.</summary>
    private static readonly TimeSpan DegradeGrace = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(10);

    private const string SystemPolicyKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string ExplorerPolicyKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
    private const string WindowsSystemPolicyKey = @"Software\Policies\Microsoft\Windows\System";

    private readonly object _gate = new();
    private readonly object _pinGate = new();
    private readonly byte[] _pinSalt = RandomNumberGenerator.GetBytes(16);
    private byte[]? _pinHash;
    private int _pinFailures;
    private int _lockouts;
    private long _lockoutUntil;          // Stopwatch ticks; immune to wall-clock changes

    private KioskProfile? _profile;
    private volatile bool _enabled;
    private volatile bool _locked = true;
    private volatile bool _gameRunning;
    private bool _policiesOk = true;
    private DateTime? _degradedSinceUtc;
    private bool _degradeReported;
    private Timer? _watchdog;

    // Hook thread state
    private Thread? _hookThread;
    private volatile uint _hookThreadId;
    private nint _hook;
    private HookProc? _hookProc;          // rooted: a collected delegate would crash the hook
    private bool _switching;              // Alt+Tab pressed, Alt not yet released
    private bool _stopChordDown, _unlockChordDown;

    public event Action? AdminUnlockRequested;
    public event Action? AgentStopRequested;
    /// <summary>The lockdown has been failing for longer than the grace period.</summary>
    public event Action? SustainedKioskDegrade;
    public event Action<bool>? SwitcherNext;
    public event Action<int, int>? SwitcherMove;
    public event Action? SwitcherCommit;
    public event Action? SwitcherCancel;

    /// <summary>Asked from the hook thread whether the switcher overlay is showing.</summary>
    public Func<bool>? IsSwitcherOpen { get; set; }

    /// <summary>Downloads are blocked unless the club's profile says otherwise.</summary>
    public bool ShouldBlockDownloads => _profile?.BlockDownloads ?? true;

    // Until the club's profile arrives (or where it is silent) everything stays locked down.
    private bool BlocksTaskManager => _profile?.BlockTaskManager ?? true;

    /// <summary>Each profile switch with the per-user policy value it sets.</summary>
    private (bool on, string subKey, string name, int value)[] Policies() => new[]
    {
        (BlocksTaskManager,                     SystemPolicyKey,        "DisableTaskMgr",       1),
        (_profile?.BlockRegistryEditor ?? true, SystemPolicyKey,        "DisableRegistryTools", 1),
        // 2 = no interactive prompt, but batch files (game launchers use them) still run.
        (_profile?.BlockCommandPrompt ?? true,  WindowsSystemPolicyKey, "DisableCMD",           2),
        (_profile?.BlockRunDialog ?? true,      ExplorerPolicyKey,      "NoRun",                1),
        (_profile?.BlockControlPanel ?? true,   ExplorerPolicyKey,      "NoControlPanel",       1),
    };

    public void SetProfile(KioskProfile profile)
    {
        lock (_gate)
        {
            _profile = profile;
            AgentLogger.Info("Kiosk profile: " + string.Join(", ", Policies().Select(p => $"{p.name}={p.on}"))
                             + $", blockDownloads={ShouldBlockDownloads}.");
            if (_enabled) ApplyPolicies();
        }
    }

    /// <summary>Locked = the lock/login face owns the station: no switching at all.</summary>
    public void SetLocked(bool locked) => _locked = locked;

    public void SetGameRunning(bool running) => _gameRunning = running;

    public void EnableRestrictions()
    {
        lock (_gate)
        {
            if (!_enabled)
            {
                _enabled = true;
                _degradedSinceUtc = null;
                _degradeReported = false;
                AgentLogger.Info("Kiosk restrictions enabled.");
            }
            StartHook();
            ApplyPolicies();
            _watchdog ??= new Timer(_ => Watchdog(), null, WatchdogInterval, WatchdogInterval);
        }
    }

    public void DisableRestrictions()
    {
        bool wasSwitching;
        lock (_gate)
        {
            _watchdog?.Dispose();
            _watchdog = null;
            StopHook();
            RegistryToggle.RestoreAll();
            BroadcastPolicyChange();
            wasSwitching = _switching;
            _switching = false;
            if (_enabled) AgentLogger.Info("Kiosk restrictions disabled.");
            _enabled = false;
        }
        // A switcher left open by the hook would otherwise never get its Alt release.
        if (wasSwitching) Raise(SwitcherCancel);
    }

    // ── Admin PIN ───────────────────────────────────────────────────

    /// <summary>The locally configured emergency PIN; blank = none.</summary>
    public void SetAdminPin(string? pin)
    {
        lock (_pinGate)
            _pinHash = string.IsNullOrWhiteSpace(pin) ? null : HashPin(pin.Trim());
    }

    public bool HasEmergencyPin { get { lock (_pinGate) return _pinHash != null; } }

    public bool VerifyAdminPin(string pin)
    {
        if (string.IsNullOrWhiteSpace(pin)) return false;
        lock (_pinGate)
            return _pinHash != null && CryptographicOperations.FixedTimeEquals(_pinHash, HashPin(pin.Trim()));
    }

    /// <summary>
    /// Counts a wrong PIN. Returns the lockout this failure started, or zero. Every
    /// <see cref="MaxPinFailures"/>th failure in a row locks out; each lockout is twice the last.
    /// </summary>
    public TimeSpan NotePinFailure()
    {
        lock (_pinGate)
        {
            if (++_pinFailures < MaxPinFailures) return TimeSpan.Zero;
            _pinFailures = 0;
            var ticks = Math.Min(FirstLockout.Ticks << Math.Min(_lockouts, 10), MaxLockout.Ticks);
            _lockouts++;
            var lockout = TimeSpan.FromTicks(ticks);
            _lockoutUntil = Stopwatch.GetTimestamp() + (long)(lockout.TotalSeconds * Stopwatch.Frequency);
            AgentLogger.Warn($"Admin PIN: {MaxPinFailures} wrong attempts — locked out for {FormatRemaining(lockout)}.");
            return lockout;
        }
    }

    public void NotePinSuccess()
    {
        lock (_pinGate)
        {
            _pinFailures = 0;
            _lockouts = 0;
            _lockoutUntil = 0;
        }
    }

    public TimeSpan PinLockoutRemaining
    {
        get
        {
            lock (_pinGate)
            {
                var left = _lockoutUntil - Stopwatch.GetTimestamp();
                return left <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((double)left / Stopwatch.Frequency);
            }
        }
    }

    /// <summary>"m:ss", rounded up to the whole second (4.2 s → "0:05").</summary>
    public string FormatRemaining(TimeSpan remaining)
    {
        var seconds = (long)Math.Ceiling(Math.Max(0, remaining.TotalSeconds));
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    private byte[] HashPin(string pin)
    {
        var bytes = Encoding.UTF8.GetBytes(pin);
        var salted = new byte[_pinSalt.Length + bytes.Length];
        _pinSalt.CopyTo(salted, 0);
        bytes.CopyTo(salted, _pinSalt.Length);
        return SHA256.HashData(salted);
    }

    // ── Power ───────────────────────────────────────────────────────

    /// <summary>Puts the PC to sleep (S3). False when Windows refused.</summary>
    public bool SleepComputer()
    {
        try
        {
            EnableShutdownPrivilege();
            if (SetSuspendState(false, false, false)) return true;
            AgentLogger.Warn($"SetSuspendState failed (Win32 {Marshal.GetLastWin32Error()}).");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn("SleepComputer failed: " + ex.Message);
        }
        return false;
    }

    private static void EnableShutdownPrivilege()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            if (!LookupPrivilegeValue(null, "SeShutdownPrivilege", out var luid))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            if (!AdjustTokenPrivileges(token, false, ref tp, 0, 0, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { CloseHandle(token); }
    }

    // ── Policies + watchdog ─────────────────────────────────────────

    /// <summary>
    /// Ctrl+Alt+Del can't be hooked, so what its screen and Explorer offer is closed by policy.
    /// Writing these needs an elevated agent; a failure counts as a degraded lockdown.
    /// </summary>
    private void ApplyPolicies()
    {
        var ok = true;
        foreach (var (on, subKey, name, value) in Policies())
        {
            if (on) ok &= RegistryToggle.Set(subKey, name, value);
            else RegistryToggle.Restore(subKey, name);
        }
        _policiesOk = ok;
        BroadcastPolicyChange();
    }

    /// <summary>Explorer re-reads its policies on this broadcast instead of at the next logon.</summary>
    private static void BroadcastPolicyChange()
        => SendMessageTimeout(HWND_BROADCAST, WM_SETTINGCHANGE, 0, "Policy", SMTO_ABORTIFHUNG, 1000, out _);

    private void Watchdog()
    {
        Action? report = null;
        lock (_gate)
        {
            if (!_enabled) return;
            // Repair first: a hook thread that died or a policy write that failed is retried.
            if (_hook == 0) StartHook();
            if (!_policiesOk) ApplyPolicies();

            var degraded = _hook == 0 || !_policiesOk;
            if (!degraded)
            {
                if (_degradedSinceUtc != null) AgentLogger.Info("Kiosk lockdown recovered.");
                _degradedSinceUtc = null;
                _degradeReported = false;
                return;
            }
            _degradedSinceUtc ??= DateTime.UtcNow;
            if (!_degradeReported && DateTime.UtcNow - _degradedSinceUtc >= DegradeGrace)
            {
                _degradeReported = true;
                AgentLogger.Error($"Kiosk lockdown degraded for over {DegradeGrace.TotalSeconds:0}s " +
                                  $"(keyboard hook {(_hook == 0 ? "missing" : "ok")}, policies {(_policiesOk ? "ok" : "failed")}).", null);
                report = SustainedKioskDegrade;
            }
        }
        Raise(report);
    }

    // ── Keyboard hook ───────────────────────────────────────────────

    private void StartHook()
    {
        if (_hookThread is { IsAlive: true }) return;
        using var ready = new ManualResetEventSlim();
        _hookThread = new Thread(() => HookThread(ready)) { IsBackground = true, Name = "KioskKeyboardHook" };
        _hookThread.Start();
        ready.Wait(TimeSpan.FromSeconds(5));
    }

    private void StopHook()
    {
        var thread = _hookThread;
        if (thread == null) return;
        if (_hookThreadId != 0) PostThreadMessage(_hookThreadId, WM_QUIT, 0, 0);
        thread.Join(TimeSpan.FromSeconds(2));
        _hookThread = null;
    }

    private void HookThread(ManualResetEventSlim ready)
    {
        try
        {
            _hookThreadId = GetCurrentThreadId();
            // Creates this thread's message queue now, so StopHook's WM_QUIT always has somewhere to go.
            PeekMessage(out _, 0, 0, 0, PM_NOREMOVE);
            _hookProc = HookCallback;
            _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, GetModuleHandle(null), 0);
            if (_hook == 0)
            {
                AgentLogger.Error($"Kiosk keyboard hook not installed (Win32 {Marshal.GetLastWin32Error()}).", null);
                _hookThreadId = 0;
                return;
            }
            AgentLogger.Info("Kiosk keyboard hook installed.");
        }
        finally { ready.Set(); }

        // A low-level hook is called through this thread's message loop.
        while (GetMessage(out var msg, 0, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
        UnhookWindowsHookEx(_hook);
        _hook = 0;
        _hookThreadId = 0;
        AgentLogger.Info("Kiosk keyboard hook removed.");
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        try
        {
            if (nCode >= 0 && _enabled)
            {
                var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                var msg = (int)wParam;
                bool down = msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN;
                if (Filter(info.vkCode, down, (info.flags & LLKHF_ALTDOWN) != 0)) return 1;
            }
        }
        catch (Exception ex)
        {
            // An exception must never unwind into the native hook chain.
            AgentLogger.Error("Kiosk keyboard hook failed", ex);
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>True = swallow the key.</summary>
    private bool Filter(uint vk, bool down, bool alt)
    {
        bool ctrl = KeyDown(VK_CONTROL), shift = KeyDown(VK_SHIFT);
        alt |= KeyDown(VK_MENU);

        // Releasing Alt ends an Alt+Tab: switch to the highlighted window. The release itself
        // goes through so the foreground app sees Alt up.
        if (!down && (vk == VK_MENU || vk == VK_LMENU || vk == VK_RMENU))
        {
            if (_switching)
            {
                _switching = false;
                Raise(SwitcherCommit);
            }
            return false;
        }

        // Agent chords fire once per press (key repeats are swallowed without firing again).
        if (vk == 'Q' || vk == 'U')
        {
            ref bool held = ref (vk == 'Q' ? ref _stopChordDown : ref _unlockChordDown);
            if (!down) { var was = held; held = false; return was; }
            if (ctrl && shift && !alt)
            {
                if (!held) Raise(vk == 'Q' ? AgentStopRequested : AdminUnlockRequested);
                held = true;
                return true;
            }
        }

        if (vk == VK_LWIN || vk == VK_RWIN) return _profile?.BlockWinKey ?? true;

        if (vk == VK_TAB && alt)
        {
            if (!down) return true;
            if (_locked) return true;              // nothing to switch to from the lock face
            _switching = true;
            Raise(SwitcherNext, shift);            // repeats while held move the highlight on
            return true;
        }

        if (_switching || IsSwitcherOpen?.Invoke() == true)
        {
            switch (vk)
            {
                case VK_LEFT:   if (down) Raise(SwitcherMove, -1, 0); return true;
                case VK_RIGHT:  if (down) Raise(SwitcherMove, 1, 0); return true;
                case VK_UP:     if (down) Raise(SwitcherMove, 0, -1); return true;
                case VK_DOWN:   if (down) Raise(SwitcherMove, 0, 1); return true;
                case VK_RETURN:
                    if (down) { _switching = false; Raise(SwitcherCommit); }
                    return true;
                case VK_ESCAPE:
                    if (down) { _switching = false; Raise(SwitcherCancel); }
                    return true;
            }
        }

        if (vk == VK_ESCAPE)
        {
            if (ctrl && shift) return BlocksTaskManager;   // Task Manager
            if (ctrl || alt) return true;                  // Start menu / window cycling
        }

        if (vk == VK_F4 && alt) return BlocksAltF4();
        return false;
    }

    /// <summary>
    /// Alt+F4 never reaches the agent's own windows (closing the kiosk window stops the agent) or
    /// anything while locked. In a game it is the player's way out; out of a game only the kiosk
    /// shell and the club's launchers are in front, which are not the customer's to close.
    /// </summary>
    private bool BlocksAltF4()
    {
        if (_locked || !_gameRunning) return true;
        GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
        return pid == (uint)Environment.ProcessId;
    }

    private static bool KeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private static void Raise(Action? handler)
    {
        try { handler?.Invoke(); }
        catch (Exception ex) { AgentLogger.Error("Restriction event handler threw", ex); }
    }

    private static void Raise<T>(Action<T>? handler, T arg)
    {
        try { handler?.Invoke(arg); }
        catch (Exception ex) { AgentLogger.Error("Restriction event handler threw", ex); }
    }

    private static void Raise<T1, T2>(Action<T1, T2>? handler, T1 a, T2 b)
    {
        try { handler?.Invoke(a, b); }
        catch (Exception ex) { AgentLogger.Error("Restriction event handler threw", ex); }
    }

    // ── Win32 ───────────────────────────────────────────────────────

    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
    private const uint WM_QUIT = 0x0012;
    private const uint LLKHF_ALTDOWN = 0x20;
    private const uint VK_TAB = 0x09, VK_RETURN = 0x0D, VK_ESCAPE = 0x1B, VK_F4 = 0x73;
    private const uint VK_LEFT = 0x25, VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28;
    private const uint VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_LMENU = 0xA4, VK_RMENU = 0xA5;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;
    private const uint PM_NOREMOVE = 0x0000;
    private const uint WM_SETTINGCHANGE = 0x001A, SMTO_ABORTIFHUNG = 0x0002;
    private static readonly nint HWND_BROADCAST = 0xFFFF;
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020, TOKEN_QUERY = 0x0008, SE_PRIVILEGE_ENABLED = 0x2;

    private delegate nint HookProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int ptX, ptY; }

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID { public uint LowPart; public int HighPart; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TOKEN_PRIVILEGES { public uint PrivilegeCount; public LUID Luid; public uint Attributes; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);
    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG lpMsg);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out LUID luid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint tokenHandle, bool disableAll, ref TOKEN_PRIVILEGES newState,
        uint bufferLength, nint previousState, nint returnLength);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint hWnd, uint msg, nint wParam, string lParam,
        uint flags, uint timeoutMs, out nint result);
    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);
}
