using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace mimeNo.Tests;

/// <summary>
/// Runs the stand-in for the club's backend (stubs/backend/server.js) on a free port for the
/// tests, and plays the club operator through its /stub/ routes. Installs the stand-in's npm
/// packages first when node_modules is missing. The program under test is pointed at
/// <see cref="BaseUrl"/> through its ServerUrl setting.
/// </summary>
public sealed class BackendFixture : IDisposable
{
    private const string ReadyPrefix = "backend stand-in listening on ";
    private readonly Process _process;
    private readonly StringBuilder _stderr = new();

    /// <summary>http://127.0.0.1:port of the running stand-in.</summary>
    public string BaseUrl { get; }

    /// <summary>Client with BaseAddress = BaseUrl, for the operator routes not wrapped below.</summary>
    public HttpClient Http { get; }

    public BackendFixture()
    {
        var dir = Path.Combine(FindRepoRoot(), "stubs", "backend");
        if (!Directory.Exists(Path.Combine(dir, "node_modules")))
            RunToEnd(OperatingSystem.IsWindows() ? "cmd.exe" : "npm", OperatingSystem.IsWindows() ? "/c npm ci" : "ci", dir);

        var psi = new ProcessStartInfo("node", "server.js")
        {
            WorkingDirectory = dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.Environment["PORT"] = "0";
        _process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var ready = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.StartsWith(ReadyPrefix, StringComparison.Ordinal) == true)
                ready.TrySetResult(e.Data[ReadyPrefix.Length..].Trim());
        };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_stderr) _stderr.AppendLine(e.Data); };
        _process.Exited += (_, _) => ready.TrySetException(new InvalidOperationException(
            "The backend stand-in exited before it was ready: " + StandardError));
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        bool started;
        try { started = ready.Task.Wait(TimeSpan.FromSeconds(30)); }
        catch (AggregateException ex)
        {
            Dispose();
            throw ex.InnerException!;
        }
        if (!started)
        {
            Dispose();
            throw new TimeoutException("The backend stand-in did not print its ready line: " + StandardError);
        }
        BaseUrl = "http://" + ready.Task.Result;
        Http = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>What the stand-in wrote to stderr so far (for failure messages).</summary>
    public string StandardError { get { lock (_stderr) return _stderr.ToString(); } }

    /// <summary>Creates a station and returns its agent key.</summary>
    public async Task<string> CreateStationAsync(string? label = null)
    {
        var r = await PostAsync("/stub/stations", new { label });
        return r.GetProperty("agentKey").GetString()!;
    }

    /// <summary>Issues an enroll token for the program's EnrollToken setting.</summary>
    public async Task<string> CreateEnrollTokenAsync()
        => (await PostAsync("/stub/enroll-tokens", new { })).GetProperty("enrollToken").GetString()!;

    /// <summary>Approves the pending enrolment of the given machine, or the oldest pending one.
    /// Returns {enrollmentId, machineId, stationId, agentKey}.</summary>
    public Task<JsonElement> ApproveEnrollmentAsync(string? machineId = null)
        => PostAsync("/stub/enrollments/approve", new { machineId });

    /// <summary>The operator opens a per-minute session for a customer on a station (the backend pushes
    /// unlock to it). Returns the session's billing and the push's commandId.</summary>
    public Task<JsonElement> OpenSessionAsync(string customer, string stationId)
        => PostAsync("/stub/sessions", new { customer, stationId });

    /// <summary>Tops up a customer (id, login or phone); returns the new balance.</summary>
    public async Task<long> TopUpAsync(string customer, long amount)
        => (await PostAsync("/stub/topup", new { customer, amount })).GetProperty("balance").GetInt64();

    /// <summary>
    /// Sends a Socket.IO event to the connected station(s). Waits up to 10 s for a station to be
    /// connected. Returns {delivered, commandId} (commandId is set for command events).
    /// </summary>
    public async Task<JsonElement> EmitAsync(string eventName, object? payload = null, string? stationId = null)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        while (true)
        {
            using var resp = await Http.PostAsJsonAsync("/stub/emit", new { @event = eventName, payload, stationId });
            if (resp.StatusCode != HttpStatusCode.Conflict || DateTime.UtcNow > deadline)
                return await ReadAsync(resp);
            await Task.Delay(200);
        }
    }

    /// <summary>What the station emitted or acked over Socket.IO, oldest first, optionally one event only.</summary>
    public async Task<JsonElement> ReceivedAsync(string? eventName = null)
    {
        using var resp = await Http.GetAsync("/stub/received" + (eventName is null ? "" : "?event=" + Uri.EscapeDataString(eventName)));
        return await ReadAsync(resp);
    }

    /// <summary>The stations as the operator sees them (last heartbeat, assists, log uploads, connected sockets).</summary>
    public async Task<JsonElement> StationsAsync()
    {
        using var resp = await Http.GetAsync("/stub/stations");
        return await ReadAsync(resp);
    }

    private async Task<JsonElement> PostAsync(string path, object body)
    {
        using var resp = await Http.PostAsJsonAsync(path, body);
        return await ReadAsync(resp);
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage resp)
    {
        var text = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"{resp.RequestMessage?.RequestUri?.AbsolutePath} → HTTP {(int)resp.StatusCode}: {text}");
        using var doc = JsonDocument.Parse(text);
        return doc.RootElement.Clone();
    }

    private static string FindRepoRoot()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "backend", "server.js")))
                return d.FullName;
        throw new DirectoryNotFoundException("stubs/backend/server.js not found above " + AppContext.BaseDirectory);
    }

    private static void RunToEnd(string file, string args, string dir)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            WorkingDirectory = dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(TimeSpan.FromMinutes(5)))
        {
            p.Kill(entireProcessTree: true);
            throw new TimeoutException($"{file} {args} did not finish in 5 minutes.");
        }
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{file} {args} failed ({p.ExitCode}): {stdout.Result}{stderr.Result}");
    }

    public void Dispose()
    {
        Http?.Dispose();
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
                _process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException) { /* never started or already gone */ }
        _process.Dispose();
    }
}
