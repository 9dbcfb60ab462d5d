/*
 * Applies a verified agent upgrade to a Windows service and rolls it back when the new binary does
 * not report health. With --apply, it checks the release manifest against the trust file and the
 * highest sequence recorded so far. It then extracts the package into a per-sequence folder,
 * registers a boot-time recovery task, saves a pending state, repoints the service and waits for a
 * matching status file. With --recover, a pending state left by an interrupted apply is reverted
 * to the previous binary. A lock file is held unshared for the whole run, so a second concurrent
 * run fails when it opens it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using Veldenex.Agent;

class Program
{
    static async Task Main(string[] args)
    {
        if (!OperatingSystem.IsWindows() || !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            throw new InvalidOperationException("Administrator required");
        if (args.Length != 1 || args[0] is not ("--apply" or "--recover")) throw new ArgumentException();
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Veldenex", "DeviceAgent");
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Veldenex Device Agent");
        var update = Path.Combine(data, "update"); var statePath = Path.Combine(data, "upgrade-state.json");
        AgentPackage.NoLinks(root); AgentPackage.NoLinks(data); AgentPackage.NoLinks(update); AgentPackage.NoLinks(statePath);
        // The using declaration keeps the lock open until Main returns, and FileShare.None makes
        // another opener throw here.
        using var guard = new FileStream(Path.Combine(data, "upgrade.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // With no state file, the run starts at sequence 0 with nothing pending, and Verify
        // receives that sequence as its floor.
        var state = File.Exists(statePath) ? Read<UpgradeState>(statePath) : new UpgradeState(0, null, null, null, false);
        if (args[0] == "--recover")
        {
            // Recovery does nothing unless an apply left Pending set with a previous binary, so
            // boots after a finished apply change nothing.
            if (state.Pending && state.Previous != null)
            {
                Activate(state.Previous, root, statePath);
                // Pending is cleared only after Activate succeeds, so if Activate throws, the next
                // boot tries again.
                Write(state with { Pending = false, Outcome = "rolled_back" }, statePath);
            }
            return;
        }
        // Refusing to apply while pending keeps the recorded Previous from being overwritten by
        // the candidate path.
        if (state.Pending) throw new InvalidOperationException("Recover pending upgrade first");
        var trust = Read<AgentTrust>(Path.Combine(data, "agent-update-trust.json"));
        var releaseBytes = File.ReadAllBytes(Path.Combine(update, "release.json"));
        var release = AgentPackage.Verify(releaseBytes, trust, DateTimeOffset.UtcNow, state.HighestSequence);
        // Sequence 42, for example, gives root\versions\42, formatted with the invariant culture.
        var candidateRoot = Path.Combine(root, "versions", release.Sequence.ToString(CultureInfo.InvariantCulture));
        // 2_415_919_104 bytes is 2.25 GiB, which must be free on the drive holding root before
        // extraction.
        if (new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace < 2_415_919_104L) throw new IOException("Insufficient recovery reserve");
        AgentPackage.Extract(Path.Combine(update, "package.zip"), candidateRoot, release);
        using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\VeldenexDeviceAgent");
        // ImagePath may be quoted, so whitespace and quotes are trimmed before the path check; a
        // missing key or value throws.
        var previous = (service?.GetValue("ImagePath") as string)?.Trim().Trim('"') ?? throw new IOException("Service absent");
        TrustedService(previous, root);
        var candidate = Path.Combine(candidateRoot, "Veldenex.DeviceAgent.exe");
        var updater = Environment.ProcessPath ?? throw new IOException();
        // The recovery task runs this executable as SYSTEM at startup, so it must sit under root
        // with the updater file name.
        TrustedService(updater, root, true);
        Run("schtasks.exe", ["/Create", "/TN", "VeldenexAgentRecovery", "/SC", "ONSTART", "/RU", "SYSTEM", "/RL", "HIGHEST", "/TR", "\"" + updater + "\" --recover", "/F"]);
        var request = Read<UpgradeRequest>(Path.Combine(update, "request.json"));
        if (!Guid.TryParseExact(request.CommandId, "D", out _)) throw new InvalidDataException();
        // The pending state is written before the service is touched, so an interruption from here
        // on is reverted by the boot task.
        state = new UpgradeState(release.Sequence, previous, candidate, release.Version, true, null, request.CommandId);
        Write(state, statePath);
        // Any exception from stopping through the health wait reaches the catch, which reactivates
        // the previous binary, records rolled_back and rethrows.
        try
        {
            StopService();
            Run("sc.exe", ["config", "VeldenexDeviceAgent", "binPath=", "\"" + candidate + "\""]);
            var started = DateTimeOffset.UtcNow;
            Run("sc.exe", ["start", "VeldenexDeviceAgent"]);
            var healthy = false;
            // The status file is polled once a second, up to 90 times; IO and JSON errors from an
            // absent or half-written file are retried.
            for (var i = 0; i < 90; i++) { await Task.Delay(1000);
                try { var health = Read<Health>(Path.Combine(data, "status.json"));
                    // A stale status from the old binary fails on the At or Executable check; the
                    // path compare ignores case, the version compare does not.
                    if (health.Status == "connected" && health.AgentVersion == release.Version && health.At >= started && string.Equals(health.Executable, candidate, StringComparison.OrdinalIgnoreCase)) { healthy = true; break; } }
                catch (IOException) { } catch (JsonException) { } }
            if (!healthy) throw new IOException("Candidate did not confirm management connectivity");
            Write(state with { Pending = false, Outcome = "activated" }, statePath);
        }
        catch { Activate(previous, root, statePath); Write(state with { Pending = false, Outcome = "rolled_back" }, statePath); throw; }
    }
    /// <summary>
    /// Files larger than 131,072 bytes (128 KiB) and JSON that deserializes to null are both
    /// rejected.
    /// </summary>
    internal static T Read<T>(string path) { AgentPackage.NoLinks(path); if (new FileInfo(path).Length > 131_072) throw new InvalidDataException(); return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Protocol.Json) ?? throw new InvalidDataException(); }
    /// <summary>
    /// Flush(true) reaches the disk before the move replaces the state file, so a crash leaves
    /// either the old or the new content.
    /// </summary>
    static void Write<T>(T value, string statePath) { var part = statePath + ".new"; AgentPackage.NoLinks(part); using (var stream = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(JsonSerializer.SerializeToUtf8Bytes(value, Protocol.Json)); stream.Flush(true); } File.Move(part, statePath, true); }
    /// <summary>
    /// Appending the separator to root rejects sibling folders such as "Veldenex Device Agent2";
    /// the file name match is case-sensitive.
    /// </summary>
    static void TrustedService(string path, string root, bool updater = false) { AgentPackage.NoLinks(path); var full = Path.GetFullPath(path); if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(full) != (updater ? "Veldenex.Agent.Updater.exe" : "Veldenex.DeviceAgent.exe") || !File.Exists(full)) throw new InvalidDataException("Untrusted service path"); }
    internal static void StopService()
    {
        // A failed stop is tolerated, for example when the service is already stopped, because the
        // SCM poll below decides.
        Run("sc.exe", ["stop", "VeldenexDeviceAgent"], true);
        // Waits up to 30 one-second checks before giving up.
        for (var i = 0; i < 30; i++) { if (ServiceState.IsStopped()) return; Thread.Sleep(1000); }
        throw new IOException("Service did not stop");
    }
    static void Activate(string binary, string root, string statePath) { TrustedService(binary, root); StopService(); Run("sc.exe", ["config", "VeldenexDeviceAgent", "binPath=", "\"" + binary + "\""]); Run("sc.exe", ["start", "VeldenexDeviceAgent"]); }
    internal static string Run(string name, params string[] values) => Run(name, values, false);
    internal static string Run(string name, string[] values, bool tolerateFailure)
    {
        // The tool is resolved in the system directory rather than through PATH, and ArgumentList
        // quotes each value separately.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, name)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var value in values) start.ArgumentList.Add(value);
        using var process = Process.Start(start) ?? throw new IOException();
        // Both pipes are drained so the child cannot block on a full buffer, but only standard
        // output is returned.
        var output = process.StandardOutput.ReadToEndAsync(); process.StandardError.ReadToEndAsync();
        // A child still running after 30 seconds is killed and treated as a failure regardless of
        // tolerateFailure.
        if (!process.WaitForExit(30000)) { process.Kill(); throw new IOException("Service control timeout"); }
        if (process.ExitCode != 0 && !tolerateFailure) throw new IOException("Service control failed");
        return output.GetAwaiter().GetResult();
    }
}
/// <summary>
/// HighestSequence is carried forward as the anti-rollback floor, and Outcome and CommandId stay
/// null until set.
/// </summary>
sealed record UpgradeState(long HighestSequence, string? Previous, string? Candidate, string? Version, bool Pending, string? Outcome = null, string? CommandId = null);
sealed record UpgradeRequest(string CommandId);
sealed record Health(string Status, DateTimeOffset At, string? AgentVersion, string? Executable);

static class ServiceState
{
    /// <summary>
    /// Mirrors the Win32 SERVICE_STATUS layout of seven DWORDs, of which only State is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Status { public uint Type, State, Accepted, Win32Exit, ServiceExit, Checkpoint, WaitHint; }
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern nint OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern nint OpenService(nint manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool QueryServiceStatus(nint service, out Status status);
    [DllImport("advapi32.dll")] static extern bool CloseServiceHandle(nint service);
    public static bool IsStopped()
    {
        // These are SC_MANAGER_CONNECT, SERVICE_QUERY_STATUS and SERVICE_STOPPED.
        const uint connect = 0x0001, query = 0x0004, stopped = 1;
        var manager = OpenSCManager(null, null, connect); if (manager == 0) throw new IOException("SCM unavailable");
        // Each handle is closed in its own finally, the service handle before the manager, even
        // when the query throws.
        try { var service = OpenService(manager, "VeldenexDeviceAgent", query); if (service == 0) throw new IOException("Service unavailable");
            try { return QueryServiceStatus(service, out var status) ? status.State == stopped : throw new IOException("Service status unavailable"); }
            finally { CloseServiceHandle(service); }
        } finally { CloseServiceHandle(manager); }
    }
}
