/*
 * Runs the agent's polling loop as a hosted service. It requires the LocalSystem account and
 * decrypts the machine-scoped secrets, then builds the API client, transport and CommandEngine,
 * giving the engine a callback that restarts Windows. Each pass reads the journal, collects
 * inventory, saves the journal, runs one engine tick and writes status.json. Passes repeat every
 * 15 seconds until the service stops, the credential is revoked or a restart has been issued.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using System.Text.Json;
using Veldenex.Agent;

namespace Veldenex.DeviceAgent
{
    internal sealed class Worker : BackgroundService
    {
        private readonly IHostApplicationLifetime lifetime;

        public Worker(IHostApplicationLifetime lifetime)
        {
            this.lifetime = lifetime;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // S-1-5-18 is the well-known SID of the LocalSystem account.
            if (WindowsIdentity.GetCurrent().User?.Value != "S-1-5-18")
                throw new InvalidOperationException("Service must run as SYSTEM");

            var encrypted = File.ReadAllBytes(Paths.Secret);
            var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
            var secrets = JsonSerializer.Deserialize<Secrets>(bytes, Protocol.Json)
                ?? throw new InvalidDataException();

            // Only the decrypted byte buffer is cleared; the deserialized secrets object keeps its
            // values.
            CryptographicOperations.ZeroMemory(bytes);
            using var api = new Api(Protocol.Server(secrets.Server), secrets.Credential);
            var disk = new FileJournal();
            var rebooting = false;
            var engine = new CommandEngine(
                disk,
                new Transport(api),
                secrets.DeviceId,
                () =>
                {
                    var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"))
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    // Asks for an immediate restart with a planned shutdown reason.
                    foreach (var argument in new[] { "/r", "/t", "0", "/d", "p:4:1" }) start.ArgumentList.Add(argument);
                    using var process = System.Diagnostics.Process.Start(start) ?? throw new IOException("Restart unavailable");
                    // rebooting is set only after shutdown.exe exits with code 0 within ten
                    // seconds; otherwise the callback throws.
                    if (!process.WaitForExit(10000) || process.ExitCode != 0) throw new IOException("Restart failed");
                    rebooting = true;
                },
                () => DateTimeOffset.UtcNow,
                new WindowsOperations(),
                stoppingToken);

            while (!stoppingToken.IsCancellationRequested && !rebooting)
            {
                try
                {
                    var journal = disk.Read();
                    var inventory = WindowsInventory.Get(journal, true);
                    disk.Save(journal);
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
                    {
                        // Each tick gets 35 seconds, and within that each Api request still has
                        // its own 15-second cap.
                        timeout.CancelAfter(TimeSpan.FromSeconds(35));
                        await engine.Tick(inventory, timeout.Token);
                        Status("connected");
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    Status("revoked");
                    lifetime.StopApplication();
                    return;
                }
                catch (Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is IOException || ex is InvalidDataException || ex is JsonException || ex is System.Management.ManagementException || ex is OperationCanceledException)
                {
                    Status("unavailable");
                }
                // When the service stops, the delay throws outside the try block, which also ends
                // the method.
                if (!rebooting) await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
            }
            // After a successful restart request the loop exits and the host is stopped.
            if (rebooting) lifetime.StopApplication();
        }

        private static void Status(string status)
        {
            // Replaces status.json through FileJournal.Atomic with the state, a UTC timestamp, the
            // agent version and the running executable's path.
            FileJournal.Atomic(Path.Combine(Paths.Data, "status.json"), JsonSerializer.SerializeToUtf8Bytes(new { status, at = DateTimeOffset.UtcNow, agentVersion = "0.2.0-windows", executable = Environment.ProcessPath }, Protocol.Json));
        }
    }
}
