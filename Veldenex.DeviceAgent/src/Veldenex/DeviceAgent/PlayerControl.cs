/*
 * Sends one display or autostart command to the player over a named pipe and turns its reply into
 * an operation result. A single-instance pipe is created for each command with an ACL owned by
 * LocalSystem. The agent waits for the player to connect, writes the command as one JSON line and
 * reads back one newline-terminated line. The command succeeds only when the reply echoes the
 * command id and applied is true, and the whole exchange must finish within 35 seconds or before
 * the caller's token is cancelled.
 */
using Veldenex.Agent;

namespace Veldenex.DeviceAgent;

using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
/// <summary>
/// The agent's end of the player control pipe: one command line out, one answer line back.
/// </summary>
internal static class PlayerControl
{
    /// <summary>
    /// The player's Apply handles the two autostart types itself and treats the rest as display
    /// modes.
    /// </summary>
    public static readonly string[] Types = ["player_fullscreen", "player_window", "player_kiosk", "player_autostart_on", "player_autostart_off"];

    public static async Task<OperationResult> Execute(Command command, CancellationToken token)
    {
        // The player refuses a pipe that LocalSystem does not own; interactive users may only read
        // and write.
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var security = new PipeSecurity();
        security.SetOwner(system);
        security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The player retries every second and allows 35 seconds for one exchange.
        deadline.CancelAfter(TimeSpan.FromSeconds(35));
        using var pipe = NamedPipeServerStreamAcl.Create("Veldenex.Agent.PlayerControl", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        await pipe.WaitForConnectionAsync(deadline.Token);
        await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new { id = command.Id, type = command.Type }), deadline.Token);
        await pipe.WriteAsync(new byte[] { 10 }, deadline.Token);
        await pipe.FlushAsync(deadline.Token);
        // Bytes are read one at a time so nothing after the newline is consumed; the answer may be
        // at most 1024 bytes, newline included.
        var bytes = new byte[1024]; var count = 0;
        while (count < bytes.Length)
        {
            if (await pipe.ReadAsync(bytes.AsMemory(count, 1), deadline.Token) == 0) throw new IOException("Player closed the pipe");
            if (bytes[count++] == 10) break;
        }
        if (bytes[count - 1] != 10) throw new InvalidDataException("Player answer too long");
        using var answer = JsonDocument.Parse(bytes.AsMemory(0, count));
        return answer.RootElement.GetProperty("id").GetString() == command.Id && answer.RootElement.GetProperty("applied").ValueKind == JsonValueKind.True
            ? new OperationResult(true, "player_control_applied")
            : new OperationResult(false, "execution_failed");
    }
}
