/*
 * Entry point for the Windows player. Arguments starting with "--setup-" switch to a silent setup
 * mode that only applies setup values and reports failure through the exit code. Otherwise it
 * resolves an optional configuration path, loads it, and derives a per-server profile directory
 * and instance name. If an update policy file sits beside the executable, an UpdateSupervisor
 * takes over. If not, the player form runs under a session-wide mutex so each server has one
 * instance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CyvoNo.Player.Windows;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        string configurationPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Veldenex", "PlayerData", "player-config.json");
        // In setup mode no message box is shown, so any failure is visible only as exit code 1.
        if (args.Any(arg => arg.StartsWith("--setup-", StringComparison.Ordinal)))
        {
            try
            {
                if (args.Length != 2 ||
                    !args[0].StartsWith("--setup-mode=", StringComparison.Ordinal) ||
                    !args[1].StartsWith("--setup-server=", StringComparison.Ordinal))
                    throw new InvalidOperationException("Invalid setup arguments.");
                // The slices drop the prefixes "--setup-mode=" (13 characters) and
                // "--setup-server=" (15 characters), so "--setup-mode=x" yields "x".
                PlayerConfiguration.ApplySetup(configurationPath, args[0][13..], args[1][15..]);
            }
            catch
            {
                Environment.ExitCode = 1;
            }
            return;
        }
        try
        {
            string? requestedConfiguration = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--config=", StringComparison.OrdinalIgnoreCase))
                {
                    requestedConfiguration = args[i]["--config=".Length..];
                    continue;
                }
                // Accepts "--config=path" or "--config path". Any other argument, or a trailing
                // "--config" with no value, aborts startup.
                if (!args[i].Equals("--config", StringComparison.OrdinalIgnoreCase) || i + 1 >= args.Length)
                    throw new InvalidOperationException("Unsupported player startup argument.");
                requestedConfiguration = args[++i];
            }
            // Only an explicitly requested file must exist here. The default path goes to Load
            // unchecked.
            if (requestedConfiguration is { } &&
                (string.IsNullOrWhiteSpace(requestedConfiguration) || !File.Exists(requestedConfiguration)))
                throw new InvalidOperationException("Selected player configuration is missing.");
            var configuration = PlayerConfiguration.Load(requestedConfiguration ?? configurationPath);
            string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string profile = HostSecurityPolicy.GetProfileDirectory(localData, new(configuration.ServerOrigin));
            // The instance name is the first 24 hex characters of SHA-256 over the upper-cased
            // profile path, so paths differing only in case share one name. Both the supervisor
            // and the mutex use it.
            string instanceName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(profile.ToUpperInvariant()))).Substring(0, 24);
            string updatePolicy = Path.Combine(AppContext.BaseDirectory, "update-policy.json");
            // With the variable unset and a policy file present, this process acts as the
            // supervisor and returns without showing the form itself. Setting the variable runs
            // the player directly.
            if (Environment.GetEnvironmentVariable("VELDENEX_SUPERVISED_STOP") is null && File.Exists(updatePolicy))
            {
                new UpdateSupervisor(UpdatePackage.LoadPolicy(updatePolicy), requestedConfiguration ?? configurationPath,
                        instanceName).RunAsync().GetAwaiter().GetResult();
                return;
            }
            // The "Local\" prefix scopes the mutex to the current session. A false "owned" means
            // another process in this session already holds it.
            using var singleInstance = new Mutex(true, @"Local\Veldenex.Player." + instanceName, out bool owned);
            if (!owned)
            {
                MessageBox.Show(
                    "Veldenex Player is already running for this CMS server.",
                    "Veldenex Player",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            try
            {
                Application.Run(new PlayerForm(configuration, requestedConfiguration ?? configurationPath));
            }
            finally
            {
                singleInstance.ReleaseMutex();
            }
        }
        catch (Exception)
        {
            // Any startup exception, including argument and configuration errors, ends here with a
            // generic message.
            MessageBox.Show(
                "Veldenex Player could not start. Check the player configuration and installation. No settings or media have been deleted.",
                "Veldenex Player",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            Environment.ExitCode = 1;
        }
    }
}
