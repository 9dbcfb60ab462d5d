/*
 * Carries out management commands on Windows. Agent updates are handled here, player-control types
 * go to PlayerControl, and everything else goes to WindowsUpdates. An update first checks that the
 * manifest URL belongs to the trusted origin, then downloads and checks the manifest and the
 * package into the update directory. It records the command id in request.json and runs the
 * updater helper with --apply. Recover then reads the result from upgrade-state.json, both right
 * after the helper exits and for a pending operation handed back later.
 */
using Veldenex.Agent;

namespace Veldenex.DeviceAgent;

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
internal sealed class WindowsOperations : IManagedOperations
{
    /// <summary>
    /// Returns null while the update is still pending. A state file that is missing, or that
    /// belongs to a different command id, counts as a failure. An interrupted operation of any
    /// other type is reported as failed without reading the file.
    /// </summary>
    public OperationResult? Recover(PendingOperation operation)
    {
        if (operation.Type != "agent_update") return new OperationResult(false, "windows_operation_interrupted");
        var statePath = Path.Combine(Paths.Data, "upgrade-state.json");
        if (!File.Exists(statePath)) return new OperationResult(false, "execution_failed");
        AgentPackage.NoLinks(statePath);
        // The state file may be at most 128 KiB before it is parsed.
        if (new FileInfo(statePath).Length > 131072) throw new InvalidDataException();
        using var document = JsonDocument.Parse(File.ReadAllBytes(statePath));
        if (!document.RootElement.TryGetProperty("commandId", out var id) || id.GetString() != operation.Id)
            return new OperationResult(false, "execution_failed");
        if (document.RootElement.GetProperty("pending").GetBoolean()) return null;
        return document.RootElement.GetProperty("outcome").GetString() == "activated"
            ? new OperationResult(true, "agent_updated")
            : new OperationResult(false, "agent_update_rolled_back");
    }

    public Task<OperationResult> Execute(Command command, CancellationToken token)
    {
        if (command.Type == "agent_update") return Update(command, token);
        // Agent updates are matched first, and only then player-control types. Any other type
        // falls through to WindowsUpdates.
        if (System.Linq.Enumerable.Contains(PlayerControl.Types, command.Type)) return PlayerControl.Execute(command, token);
        return new WindowsUpdates().Execute(command, token);
    }

    private async Task<OperationResult> Update(Command command, CancellationToken token)
    {
        var artifact = command.Artifact ?? throw new InvalidDataException("No release selected");
        var trustPath = Path.Combine(Paths.Data, "agent-update-trust.json");
        AgentPackage.NoLinks(trustPath);
        if (new FileInfo(trustPath).Length > 16384) throw new InvalidDataException();
        var trust = JsonSerializer.Deserialize<AgentTrust>(File.ReadAllBytes(trustPath), AgentPackage.Json)
            ?? throw new InvalidDataException();
        var server = Protocol.Server(trust.Origin);
        var manifestUri = new Uri(artifact.ManifestUrl);
        if (manifestUri.GetLeftPart(UriPartial.Authority) != server.GetLeftPart(UriPartial.Authority) || manifestUri.UserInfo != "" || manifestUri.Query != "" || manifestUri.Fragment != "" || !manifestUri.AbsolutePath.StartsWith("/install/windows-agent/", StringComparison.Ordinal) || !manifestUri.AbsolutePath.EndsWith(".json", StringComparison.Ordinal))
            throw new InvalidDataException("Manifest origin rejected");
        // Both downloads use this linked token, so together they get ten minutes. The client
        // timeout is infinite so that only this deadline applies.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(10));
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        // Streams the source to the destination and stops once the running size would pass the
        // limit. When a hash is given, the file must also be exactly the limit in length and its
        // lowercase SHA-256 hex must equal the hash. A 999-byte file against a size of 1000 fails.
        async Task Download(Uri source, string destination, long limit, string? hash)
        {
            AgentPackage.NoLinks(destination);
            using var response = await client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            response.EnsureSuccessStatusCode();
            using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
            using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[65536];
                int read;
                while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0)
                {
                    if (output.Length + read > limit) throw new InvalidDataException("Oversized download");
                    await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                }
                // Flush(true) also flushes the OS buffers to disk before the file is reopened for
                // hashing.
                output.Flush(true);
            }
            if (hash != null)
            {
                using var file = File.OpenRead(destination);
                if (file.Length != limit || Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant() != hash) throw new InvalidDataException("Package digest mismatch");
            }
        }
        var directory = Path.Combine(Paths.Data, "update");
        AgentPackage.NoLinks(directory);
        Directory.CreateDirectory(directory);
        var manifestPath = Path.Combine(directory, "release.json");
        // The manifest is downloaded with no hash, so its digest is checked just below against the
        // Sha256 that the command supplied.
        await Download(manifestUri, manifestPath, 131072, null);
        var manifest = File.ReadAllBytes(manifestPath);
        if (Convert.ToHexString(SHA256.HashData(manifest)).ToLowerInvariant() != artifact.Sha256) throw new InvalidDataException("Manifest digest mismatch");
        // The release's package URL, size and digest are taken only from the verified manifest.
        var release = AgentPackage.Verify(manifest, trust, DateTimeOffset.UtcNow, 0);
        // At least 2304 MiB must be free on the data drive before the package is downloaded.
        if (new DriveInfo(Path.GetPathRoot(directory)!).AvailableFreeSpace < 2304L * 1024 * 1024) throw new IOException("Insufficient update reserve");
        await Download(new Uri(release.PackageUrl), Path.Combine(directory, "package.zip"), release.PackageSize, release.Sha256);
        // The command id written here is what Recover later matches against upgrade-state.json.
        FileJournal.Atomic(Path.Combine(directory, "request.json"), JsonSerializer.SerializeToUtf8Bytes(new { commandId = command.Id }, Protocol.Json));
        var helper = Path.Combine(AppContext.BaseDirectory, "Veldenex.Agent.Updater.exe");
        AgentPackage.NoLinks(helper);
        var start = new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add("--apply");
        using var process = Process.Start(start) ?? throw new IOException("Recovery helper unavailable");
        // This wait uses the caller's token, not the ten-minute download deadline.
        await process.WaitForExitAsync(token);
        // If the state is still pending after the helper exits, the update is reported as
        // execution_failed.
        return Recover(new PendingOperation(command.Id, command.Type)) ?? new OperationResult(false, "execution_failed");
    }
}
