using System;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;

namespace mimeNo.Core.Services;

/// <summary>
/// PC side of enrollment: the agent polls /api/agent/enroll with its enroll token
/// until the PC is approved (and receives its agentKey) or rejected.
///
/// Protocol:
///   POST /api/agent/enroll  { enrollToken, machineId, hostname, mac, ip, os, agentVersion }
///        → { status: PENDING|APPROVED|REJECTED|INVALID_TOKEN, agentKey?, stationId? }
///
/// machineId is generated once and persisted to disk (ProgramData, machine-scope):
/// it is the station's identity across restarts — losing it would turn one PC
/// into several stations.
/// </summary>
public sealed class EnrollService
{
    /// <summary>
    /// One client is shared by every poll, with a 15 s limit per request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly ConfigManager _config;
    /// <summary>
    /// CommonApplicationData is machine-wide, so every user account and the service read the same
    /// identity file.
    /// </summary>
    private static string MachineIdFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "daldaRel", "machine-id");
    /// <summary>
    /// Three-part version such as 1.4.2, or "0.0.0" when the assembly carries none.
    /// </summary>
    private static readonly string AgentVersion =
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public EnrollService(ConfigManager config) => _config = config;

    /// <summary>
    /// True when this PC still needs a key: no agentKey and an enroll token is configured.
    /// A station without a token is left alone.
    /// </summary>
    public bool ShouldEnroll =>
        string.IsNullOrWhiteSpace(_config.Current.AgentKey)
        && !string.IsNullOrWhiteSpace(_config.Current.EnrollToken);

    /// <summary>
    /// The stable PC identity (GUID), minted once and persisted.
    ///
    /// The file holds {id, hw} — the id AND the hardware fingerprint it was
    /// recorded on. After a re-image / disk clone onto another PC the stored hw
    /// no longer matches the machine's current hardware, so we mint a fresh
    /// identity and clear the *inherited* agentKey instead of letting two
    /// stations wear one id.
    ///
    /// Legacy file = a bare GUID — read it, then re-record it with the current hw
    /// (no identity reset for an existing PC).
    /// </summary>
    public string EnsureMachineId()
    {
        // The fingerprint is read once up front, so the comparison and every Persist below use the
        // same value.
        var hw = HardwareFingerprint();
        var (storedId, storedHw) = ReadStored();

        if (storedId is not null)
        {
            // Legacy hw-less record / empty current hw → keep the id.
            if (StationIdentity.Decide(storedHw, hw) == IdentityAction.Reset)
            {
                AgentLogger.Warn($"machine-id hardware mismatch (cloned image?) - resetting identity " +
                                 $"(old-hw={storedHw}, new-hw={hw}).");
                var fresh = Guid.NewGuid().ToString();
                // The new id is written before the key is cleared, so a failed clear still leaves
                // this PC with its own id.
                Persist(fresh, hw);

                // Inherited agentKey belongs to the OLD machine id — forget it so the
                // clone enrolls as a fresh station instead of wearing another PC's key.
                try
                {
                    if (!string.IsNullOrWhiteSpace(_config.Current.AgentKey))
                    {
                        _config.ClearAgentKey();
                        _config.Save();
                        AgentLogger.Warn("Inherited agentKey cleared - this clone will enroll as a new station.");
                    }
                }
                catch (Exception ex) { AgentLogger.Error("Clearing the inherited agentKey failed.", ex); }

                return fresh;
            }

            // Back-fill the hash; keep the recorded one when the current hw is unknown.
            Persist(storedId, string.IsNullOrEmpty(hw) ? storedHw : hw);
            return storedId;
        }

        // No identity file: fall back to the id kept in the config.
        var stored = _config.Current.MachineId?.Trim();
        // The config copy is the fallback when the identity file is missing or unreadable. It is
        // then re-recorded with the current fingerprint.
        if (IsGuid(stored))
        {
            Persist(stored!, hw);
            return stored!;
        }

        // Nothing stored: derive the id deterministically from the hardware, or
        // mint a random one when no hardware id is usable.
        var derived = StationIdentity.DeriveMachineId(hw);
        var id = derived ?? Guid.NewGuid().ToString();
        AgentLogger.Info(derived is not null
            ? $"No stored machine-id - derived a stable one from the hardware ({hw})."
            : "No stored machine-id and no usable hardware id - minted a random one.");
        Persist(id, hw);
        return id;
    }

    /// <summary>
    /// Read the stored identity record: a JSON {id, hw} or a legacy bare GUID.
    /// A *missing* hash means "never recorded", not "mismatch" — the caller keeps
    /// the id and back-fills the hash.
    /// </summary>
    private static (string? Id, string? Hw) ReadStored()
    {
        try
        {
            // A missing file, empty content, a JSON record without a valid GUID, or non-GUID text
            // all read as "no record".
            if (!File.Exists(MachineIdFile)) return (null, null);
            var raw = File.ReadAllText(MachineIdFile).Trim();
            if (raw.Length == 0) return (null, null);
            if (raw.StartsWith("{", StringComparison.Ordinal))
            {
                var rec = JsonSerializer.Deserialize<MachineIdRecord>(raw);
                // A blank hw in the record becomes null, meaning "never recorded" rather than a
                // mismatch.
                if (rec is not null && IsGuid(rec.Id))
                    return (rec.Id, string.IsNullOrWhiteSpace(rec.Hw) ? null : rec.Hw);
                return (null, null);
            }
            if (IsGuid(raw)) return (raw, null);    // legacy bare GUID (no hash)
        }
        catch (Exception ex) { AgentLogger.Debug($"machine-id read: {ex.Message}"); }
        return (null, null);
    }

    /// <summary>Persist the identity record (id + hardware fingerprint).</summary>
    private void Persist(string id, string? hw)
    {
        WriteFile(id, hw);
        // Config is saved only when its id differs (case-insensitive), so the usual start-up path
        // writes only the file.
        if (!string.Equals(_config.Current.MachineId, id, StringComparison.OrdinalIgnoreCase))
        {
            _config.Current.MachineId = id;
            try { _config.Save(); }
            catch (Exception ex) { AgentLogger.Debug($"machine-id config save: {ex.Message}"); }
        }
    }

    private static void WriteFile(string id, string? hw)
    {
        // Write failures are only logged. The id is still returned and used for this run.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MachineIdFile)!);
            File.WriteAllText(MachineIdFile, JsonSerializer.Serialize(new MachineIdRecord { Id = id, Hw = hw }));
        }
        catch (Exception ex) { AgentLogger.Debug($"machine-id write: {ex.Message}"); }
    }

    private sealed class MachineIdRecord
    {
        public string? Id { get; set; }
        public string? Hw { get; set; }
    }

    private static bool IsGuid(string? s) => Guid.TryParse(s, out _);

    /// <summary>
    /// A short, non-reversible fingerprint of THIS machine's hardware identity
    /// (BIOS/board serial via WMI). Stability is what matters — it survives
    /// reboots and restores from the PC's own disk, while a clone onto another
    /// machine reports different hardware and so gets a new machineId.
    /// </summary>
    private static string? _hwCache;

    // Placeholder/missing serials that some BIOSes report — treating them as a
    // real id would mark every such PC as a clone of every other one.
    private static bool IsUsableHwId(string? s) => !string.IsNullOrWhiteSpace(s) &&
        s.Trim().ToUpperInvariant() is not
        ("0" or "NONE" or "DEFAULT STRING" or "TO BE FILLED BY O.E.M." or
         "SYSTEM SERIAL NUMBER" or "00000000-0000-0000-0000-000000000000" or
         "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF");

    private static string? WmiValue(string wmiClass, string prop)
    {
        try
        {
            using var s = new ManagementObjectSearcher($"SELECT {prop} FROM {wmiClass}");
            foreach (var o in s.Get())
            {
                var v = o[prop]?.ToString();
                // Returns the first instance with a non-blank value. A query error yields null,
                // the same as an absent value.
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
        }
        catch (Exception ex) { AgentLogger.Debug($"WMI {wmiClass}.{prop}: {ex.Message}"); }
        return null;
    }

    private static string HardwareFingerprint()
    {
        // The result is cached per process, empty result included, so the hardware lookups run at
        // most once.
        if (_hwCache is not null) return _hwCache;
        // Use the FIRST usable source: the ComputerSystemProduct UUID, then the
        // board serial.
        var uuid = WmiValue("Win32_ComputerSystemProduct", "UUID");
        // The source prefix keeps equal text from two different sources, such as a board serial
        // and a MAC, from giving the same fingerprint.
        if (IsUsableHwId(uuid)) return _hwCache = "uuid:" + Hash(uuid!);
        var board = WmiValue("Win32_BaseBoard", "SerialNumber");
        if (IsUsableHwId(board)) return _hwCache = "board:" + Hash(board!);

        // Last resort: the primary MAC.
        try
        {
            var (_, _, mac) = WakeOnLanService.GetPrimaryNetwork();
            if (IsUsableHwId(mac)) return _hwCache = "mac:" + Hash(mac!);
        }
        catch { }

        // Empty means no usable hardware id, and EnsureMachineId then keeps whatever id is stored.
        return _hwCache = "";
    }

    private static string Hash(string raw)
    {
        // Trimming and upper-casing first make padding or case differences in a serial hash alike.
        // The 16 hex chars keep 64 of the 256 bits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw.Trim().ToUpperInvariant())))[..16];
    }

    /// <summary>
    /// Poll POST /api/agent/enroll until the PC is approved/rejected, the token is
    /// reported invalid, or the poll is cancelled. Stores the agentKey on approval.
    /// <paramref name="onStatus"/> reports every status change
    /// (PENDING|APPROVED|REJECTED|INVALID_TOKEN).
    /// </summary>
    public async Task<EnrollOutcome> PollUntilResolvedAsync(Action<string?>? onStatus, CancellationToken ct)
    {
        var machineId = EnsureMachineId();
        string? lastStatus = null;

        while (!ct.IsCancellationRequested)
        {
            var result = await EnrollOnceAsync(machineId, ct);
            var status = result?.Status?.ToUpperInvariant();

            // A transient failure yields null and resets lastStatus without a callback, so the
            // first PENDING after an outage is reported again.
            if (status != lastStatus)
            {
                lastStatus = status;
                if (status is not null) onStatus?.Invoke(status);
            }

            // APPROVED without a key is not accepted; the loop waits and asks again.
            if (status == "APPROVED" && !string.IsNullOrWhiteSpace(result!.AgentKey))
            {
                // SetAgentKey reports whether the key was stored; on failure retry next tick.
                if (_config.SetAgentKey(result.AgentKey.Trim()))
                {
                    AgentLogger.Info($"Enrollment approved — agentKey stored (stationId={result.StationId ?? "?"}).");
                    return EnrollOutcome.Approved;
                }
                AgentLogger.Warn("Enrollment approved but storing the agentKey failed — retrying.");
                // Fall through to the delay and try again.
            }
            else if (status == "REJECTED")
            {
                AgentLogger.Info("Enrollment rejected by operator.");
                return EnrollOutcome.Rejected;
            }
            else if (status == "INVALID_TOKEN")
            {
                AgentLogger.Warn("Enrollment failed — the enroll token is invalid / unknown / already used.");
                return EnrollOutcome.InvalidToken;
            }

            // 20 s between polls. Cancellation during the wait ends the loop as Cancelled instead
            // of throwing.
            try { await Task.Delay(TimeSpan.FromSeconds(20), ct); }
            catch (OperationCanceledException) { break; }
        }

        return EnrollOutcome.Cancelled;
    }

    /// <summary>
    /// One call to the enroll endpoint. Returns the parsed result, or null on a transient
    /// transport/parse failure (the caller just retries on the next poll tick).
    ///
    /// HTTP 400/401/403/404/409/410/422 mean the token is no good and map to
    /// INVALID_TOKEN. Any other failure — including 402 (licence) — is treated as
    /// transient, so a lapsed licence never shows a false "bad token" message.
    /// </summary>
    private async Task<EnrollResult?> EnrollOnceAsync(string machineId, CancellationToken ct)
    {
        try
        {
            var (_, ip, mac) = WakeOnLanService.GetPrimaryNetwork();
            var body = JsonSerializer.Serialize(new
            {
                enrollToken = _config.Current.EnrollToken,
                machineId,
                hostname    = SafeHostName(),
                mac,
                ip,
                os          = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                agentVersion = AgentVersion,
            });

            // The trailing slash is trimmed, so the configured URL works with or without one.
            var url = _config.Current.ServerUrl.TrimEnd('/') + "/api/agent/enroll";
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var httpStatus = (int)resp.StatusCode;
                AgentLogger.Debug($"POST /agent/enroll → HTTP {httpStatus}");
                // 402 (licence) and other codes are transient — retried on the next poll.
                var invalidToken = httpStatus is 400 or 401 or 403 or 404 or 409 or 410 or 422;
                // Any other non-success code returns null, which the caller treats as no answer
                // and retries.
                return invalidToken ? new EnrollResult { Status = "INVALID_TOKEN" } : null;
            }

            var raw = await resp.Content.ReadAsStringAsync(ct);
            var env = JsonSerializer.Deserialize<DataEnvelope<EnrollResult>>(raw);
            // Accepts a {data: ...} envelope or a bare result. An envelope with no data falls back
            // to parsing the whole body as the result.
            return env?.Data ?? JsonSerializer.Deserialize<EnrollResult>(raw);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            AgentLogger.Debug($"Enroll poll: {ex.Message}");
            return null;
        }
    }

    private static string SafeHostName()
    {
        // If the machine name cannot be read, "PC" is sent so the request body is still built.
        try { return Environment.MachineName; } catch { return "PC"; }
    }
}
