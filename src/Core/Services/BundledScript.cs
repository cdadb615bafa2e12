using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// Runs one of the PowerShell scripts shipped in the release's Scripts folder. Elevated runs go
/// through the UAC prompt (runas), which can't redirect output, so every script writes its lines
/// to the log file passed as -LogPath and that file is the output.
/// </summary>
internal static class BundledScript
{
    private const int ERROR_CANCELLED = 1223;
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    internal enum Status { Completed, NotBundled, Cancelled, Failed }

    internal sealed record Run(Status Status, int ExitCode, string Output);

    internal static string PathOf(string fileName) => Path.Combine(AppContext.BaseDirectory, "Scripts", fileName);

    /// <summary>
    /// Runs the script (elevated through UAC when <paramref name="elevate"/> and this process is
    /// not already elevated) with -LogPath and the given "-Name value" pairs.
    /// </summary>
    internal static Run Execute(string fileName, bool elevate, params (string name, string value)[] args)
    {
        var script = PathOf(fileName);
        if (!File.Exists(script)) return new Run(Status.NotBundled, -1, "script not found: " + script);

        var log = Path.Combine(Path.GetTempPath(), $"daldaRel-{Path.GetFileNameWithoutExtension(fileName)}-{Guid.NewGuid():N}.log");
        var arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File {Quote(script)} -LogPath {Quote(log)}";
        foreach (var (name, value) in args) arguments += $" -{name} {Quote(value)}";

        var runas = elevate && !SecurityManager.IsElevated;
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = arguments,
            UseShellExecute = runas,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        if (runas) psi.Verb = "runas";

        try
        {
            using var p = Process.Start(psi);
            if (p == null) return new Run(Status.Failed, -1, "powershell.exe did not start");
            if (!p.WaitForExit(Timeout))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return new Run(Status.Failed, -1, ReadLog(log) + "\ntimed out");
            }
            var output = ReadLog(log);
            AgentLogger.Info($"{fileName} exited {p.ExitCode}: {output.Replace("\r", "").Replace("\n", " | ")}");
            return new Run(Status.Completed, p.ExitCode, output);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
        {
            return new Run(Status.Cancelled, -1, "cancelled at the UAC prompt");
        }
        catch (Exception ex)
        {
            AgentLogger.Warn($"{fileName} failed to run: {ex.Message}");
            return new Run(Status.Failed, -1, ex.Message);
        }
        finally
        {
            try { File.Delete(log); } catch { }
        }
    }

    private static string ReadLog(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; }
        catch { return ""; }
    }

    private static string Quote(string s) => "\"" + s.Replace("\"", "") + "\"";
}
