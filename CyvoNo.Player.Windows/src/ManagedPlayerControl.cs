/*
 * Repeatedly connects as a client to a local named pipe, reads one newline-terminated JSON
 * command, checks it, passes its type to the caller's apply callback, and writes back a JSON line
 * holding the id and the callback's result. Each round has a 35-second deadline linked to the
 * caller's token. The listed transport, parse and validation exceptions are swallowed, so the loop
 * waits one second and tries again. Any other exception leaves Run, and cancelling the token ends
 * the loop.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyvoNo.Player.Windows;

internal static class ManagedPlayerControl
{
    /// <summary>
    /// Only these command type strings are accepted; any other type is rejected before apply runs.
    /// </summary>
    internal static readonly string[] Types = ["player_fullscreen", "player_window", "player_kiosk", "player_autostart_on", "player_autostart_off"];
    internal static async Task Run(Func<string, Task<bool>> apply, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The linked source cancels on either the caller's token or after 35 seconds, so a
                // stalled server cannot hold one round open without limit.
                deadline.CancelAfter(TimeSpan.FromSeconds(35));
                using var pipe = new NamedPipeClientStream(".", "Veldenex.Agent.PlayerControl", PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
                await pipe.ConnectAsync(5000, deadline.Token).ConfigureAwait(false);
                // The owner SID of the pipe must equal this fixed value; otherwise the round fails
                // before any byte is read.
                if (pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier))?.Value != "S-1-5-18") throw new InvalidDataException("Untrusted controller");
                var bytes = new byte[1024]; var count = 0;
                // Reads one byte at a time so reading stops right after the first newline (byte
                // 10) and never takes more than one line; a read of zero bytes means the other end
                // closed the pipe.
                while (count < bytes.Length)
                {
                    if (await pipe.ReadAsync(bytes.AsMemory(count, 1), deadline.Token).ConfigureAwait(false) == 0) throw new IOException();
                    if (bytes[count++] == 10) break;
                }
                // A last byte that is not a newline means none arrived within 1024 bytes, so the
                // line is rejected rather than parsed truncated.
                if (bytes[count - 1] != 10) throw new InvalidDataException();
                using var json = JsonDocument.Parse(bytes.AsMemory(0, count));
                var id = json.RootElement.GetProperty("id").GetString(); var type = json.RootElement.GetProperty("type").GetString();
                // The id must be a hyphenated GUID in format D. A missing property throws
                // KeyNotFoundException, a non-string value throws InvalidOperationException, and a
                // JSON null yields null, which fails both checks.
                if (!Guid.TryParseExact(id, "D", out _) || !Array.Exists(Types, value => value == type)) throw new InvalidDataException();
                var applied = await apply(type!).ConfigureAwait(false);
                // The reply echoes the request id next to the boolean result, for example
                // {"id":"…","applied":true}.
                var answer = JsonSerializer.SerializeToUtf8Bytes(new { id, applied });
                await pipe.WriteAsync(answer, deadline.Token).ConfigureAwait(false);
                // A single newline ends the reply, matching the request framing.
                await pipe.WriteAsync(new byte[] { 10 }, deadline.Token).ConfigureAwait(false);
                await pipe.FlushAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException or JsonException or InvalidDataException or InvalidOperationException or System.Collections.Generic.KeyNotFoundException) { }
            // Pauses between rounds. Cancellation during the pause exits the loop instead of
            // throwing.
            try { await Task.Delay(1000, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }
}
