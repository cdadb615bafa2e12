using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace mimeNo.Core.Helpers;

/// <summary>
/// The protected credential store ("CredStore") for the agent's secrets: the agent key and the
/// Steam warm-login credentials.
///
/// On Windows each secret is a generic credential in the Windows Credential Manager (target
/// <c>daldaRel/{name}</c>, persisted for this account on this machine), which Windows keeps
/// encrypted at rest.
///
/// Off Windows there is no such store and the secrets are NOT encrypted: each one is a plain
/// file under <c>{LocalApplicationData}/daldaRel/credentials/</c>, readable and writable by the
/// owning account only (folder 0700, file 0600). That fallback exists so the non-Windows build
/// works; the agent runs on Windows.
/// </summary>
public static class CredentialStore
{
    private const string TargetPrefix = "daldaRel/";

    /// <summary>Reads a secret. False (and null) when it is absent or cannot be read.</summary>
    public static bool TryRead(string name, [NotNullWhen(true)] out string? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(name)) return false;
        try
        {
            value = OperatingSystem.IsWindows() ? ReadWindows(name) : ReadFile(name);
            return value != null;
        }
        catch (Exception ex)
        {
            AgentLogger.Debug($"CredentialStore read '{name}' failed: {ex.Message}");
            value = null;
            return false;
        }
    }

    /// <summary>Stores (or replaces) a secret. Returns whether it was stored.</summary>
    public static bool Write(string name, string value)
    {
        if (string.IsNullOrWhiteSpace(name) || value is null) return false;
        try
        {
            return OperatingSystem.IsWindows() ? WriteWindows(name, value) : WriteFile(name, value);
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"CredentialStore write '{name}' failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>Removes a secret; a missing one is not an error.</summary>
    public static void Delete(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                if (!CredDelete(TargetPrefix + name, CRED_TYPE_GENERIC, 0)
                    && Marshal.GetLastWin32Error() != ERROR_NOT_FOUND)
                    AgentLogger.Debug($"CredentialStore delete '{name}' failed (Win32 {Marshal.GetLastWin32Error()}).");
            }
            else
            {
                var path = FilePath(name);
                if (File.Exists(path)) File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            AgentLogger.Debug($"CredentialStore delete '{name}' failed: {ex.Message}");
        }
    }

    // ---- Windows Credential Manager ---------------------------------------------------------

    private const int CRED_TYPE_GENERIC = 1;
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;
    private const int ERROR_NOT_FOUND = 1168;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    private static string? ReadWindows(string name)
    {
        if (!CredRead(TargetPrefix + name, CRED_TYPE_GENERIC, 0, out var ptr))
        {
            int err = Marshal.GetLastWin32Error();
            if (err != ERROR_NOT_FOUND) AgentLogger.Debug($"CredentialStore read '{name}': Win32 {err}.");
            return null;
        }
        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            if (cred.CredentialBlob == IntPtr.Zero || cred.CredentialBlobSize <= 0) return string.Empty;
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.Unicode.GetString(bytes);
        }
        finally
        {
            CredFree(ptr);
        }
    }

    private static bool WriteWindows(string name, string value)
    {
        var bytes = Encoding.Unicode.GetBytes(value);
        var blob = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = TargetPrefix + name,
                CredentialBlobSize = bytes.Length,
                CredentialBlob = blob,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = "daldaRel Agent",
            };
            if (CredWrite(ref cred, 0)) return true;
            AgentLogger.Warn($"CredentialStore write '{name}' failed (Win32 {Marshal.GetLastWin32Error()}).");
            return false;
        }
        finally
        {
            // The secret is wiped from the unmanaged copy before it is freed.
            for (int i = 0; i < bytes.Length; i++) Marshal.WriteByte(blob, i, 0);
            Marshal.FreeHGlobal(blob);
        }
    }

    // ---- Non-Windows: owner-only plain files (see the class summary) -------------------------

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel", "credentials");

    private static string FilePath(string name)
    {
        // Names are the code's own constants; anything outside [A-Za-z0-9._-] is replaced so a
        // name can never leave the folder.
        var safe = new string(name.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_').ToArray());
        return Path.Combine(Folder, safe.Trim('.'));
    }

    private static string? ReadFile(string name)
    {
        var path = FilePath(name);
        return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
    }

    private static bool WriteFile(string name, string value)
    {
        if (OperatingSystem.IsWindows()) return false;
        var dir = Directory.CreateDirectory(Folder);
        dir.UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        var path = FilePath(name);
        var tmp = path + ".tmp";
        // The file is created owner-only before the secret is written into it.
        using (var fs = new FileStream(tmp, new FileStreamOptions
               {
                   Mode = FileMode.Create,
                   Access = FileAccess.Write,
                   UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
               }))
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            fs.Write(bytes, 0, bytes.Length);
        }
        File.Move(tmp, path, overwrite: true);
        return true;
    }
}
