using System.Runtime.InteropServices;

namespace mimeNo.Core.Helpers;

/// <summary>
/// The short attention sound that goes with low-balance and session-ending warnings: the
/// Windows "Exclamation" system sound, played asynchronously so the caller never waits. When
/// the sound scheme has none, the default beep plays instead.
/// </summary>
public static class AlertSound
{
    private const uint SND_ASYNC = 0x0001;
    private const uint SND_NODEFAULT = 0x0002;
    private const uint SND_ALIAS = 0x00010000;
    private const uint MB_ICONEXCLAMATION = 0x00000030;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "PlaySoundW")]
    private static extern bool PlaySound(string sound, IntPtr module, uint flags);

    [DllImport("user32.dll")]
    private static extern bool MessageBeep(uint type);

    public static void Play()
    {
        try
        {
            if (!PlaySound("SystemExclamation", IntPtr.Zero, SND_ALIAS | SND_ASYNC | SND_NODEFAULT))
                MessageBeep(MB_ICONEXCLAMATION);
        }
        catch (Exception ex) { AgentLogger.Debug("Alert sound failed: " + ex.Message); }
    }
}
