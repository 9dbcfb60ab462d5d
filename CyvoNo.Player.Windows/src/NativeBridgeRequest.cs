/*
 * Turns a bridge message string into a request record after strict checks. The text may hold at
 * most 192 KiB of characters and nest at most 40 deep. The envelope must have exactly the five
 * fields, the fixed type string and version 1, and the id and operation must match their patterns.
 * Any failure throws the same invalid-request code. NativeHttpResult carries a status, filtered
 * headers and a body.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyvoNo.Player.Windows;

internal sealed record NativeBridgeRequest(string Id, string Operation, JsonElement Payload)
{
    internal static NativeBridgeRequest Parse(string json)
    {
        if (json.Length > 192 * 1024) throw new NativePlayerException("WINDOWS_REQUEST_INVALID");
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 40 });
        var root = document.RootElement;
        NativeCmsSession.ExactFields(root, ["type", "version", "id", "operation", "payload"]);
        if (NativeCmsSession.Text(root, "type") != "veldenex-windows-request" || !root.GetProperty("version").TryGetInt32(out var version) || version != 1) throw new NativePlayerException("WINDOWS_REQUEST_INVALID");
        var id = NativeCmsSession.Text(root, "id"); var operation = NativeCmsSession.Text(root, "operation");
        // The operation must be two to four lowercase words separated by dots: "a.b" passes, while
        // "a" and "A.b" fail. The id allows letters, digits, colon and hyphen, up to 96
        // characters.
        if (!Regex.IsMatch(id, "^[A-Za-z0-9:-]{1,96}$", RegexOptions.CultureInvariant) || !Regex.IsMatch(operation, @"^[a-z]+(?:\.[a-z]+){1,3}$", RegexOptions.CultureInvariant) || root.GetProperty("payload").ValueKind != JsonValueKind.Object) throw new NativePlayerException("WINDOWS_REQUEST_INVALID");
        // Clone detaches the payload from the document, which is disposed when the method returns,
        // so the record stays usable.
        return new NativeBridgeRequest(id, operation, root.GetProperty("payload").Clone());
    }
}

internal sealed record NativeHttpResult(int Status, System.Collections.Generic.Dictionary<string, string> Headers, string Body);
