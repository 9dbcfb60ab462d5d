/*
 * Holds a player's HTTP session with one CMS origin. It covers pairing, either by code or by an
 * enrollment request that is polled until approved. Once paired, authenticated fetches are limited
 * to a fixed set of routes, methods, headers and queries. Session state lives in the encrypted
 * vault, and every write goes through vault.Replace with the revision read just before. The
 * enrollment semaphore serializes the three pairing operations. Fetches and media requests read
 * the credential, send with its bearer token, then recheck the stored epoch, so a pairing change
 * during the call throws instead of returning data. A 200 desired-state body is cached with its
 * epoch for RequireDesiredManifest. A recognized 401 problem response revokes the credential and
 * clears that cache.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyvoNo.Player.Windows;

internal sealed partial class NativeCmsSession : IDisposable
{
    /// <summary>
    /// Media paths accept only a lowercase UUID with version digit 1–5 and variant 8, 9, a or b.
    /// Uppercase hex fails because the regex is case-sensitive.
    /// </summary>
    static readonly Regex MediaPath = new(
        $"^/api/v1/player/media/{UuidPattern}$",
        RegexOptions.CultureInvariant);
    static readonly Regex QueuePath = new(
        $"^/api/v1/player/queues/{UuidPattern}/display$",
        RegexOptions.CultureInvariant);
    static readonly Regex WayfindingPath = new(
        $"^/api/v1/player/wayfinding/plans/{UuidPattern}/route$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// A room id starts with a letter or digit and is at most 120 characters long in total.
    /// </summary>
    static readonly Regex RoomPath = new(
        "^/api/v1/player/integrations/zeitwart/rooms/[A-Za-z0-9][A-Za-z0-9._-]{0,119}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Only these response headers are passed back to callers; see FilterResponseHeaders.
    /// </summary>
    static readonly string[] ResponseHeaders = ["content-type", "content-length", "etag", "cache-control", "retry-after"];
    const string UuidPattern =
        "[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}";

    readonly EncryptedSessionVault vault;
    readonly HttpClient client;
    /// <summary>
    /// Lets one pairing operation run at a time, so two calls cannot read the same vault revision
    /// and then both try to store a credential or an enrollment.
    /// </summary>
    readonly SemaphoreSlim enrollmentGate = new(1, 1);
    readonly object manifestSync = new();
    /// <summary>
    /// Last accepted desired-state body and the credential epoch it was fetched under. Both are
    /// read and written only inside a lock on manifestSync.
    /// </summary>
    JsonElement? desiredManifest;
    string? desiredEpoch;

    internal Uri Origin { get; }

    internal NativeCmsSession(
        EncryptedSessionVault vault,
        Uri origin,
        HttpMessageHandler? handler = null)
    {
        this.vault = vault;
        Origin = HostSecurityPolicy.ValidateOrigin(origin.AbsoluteUri);
        // The vault must already belong to this origin. Its stored origin is compared with the
        // lowercased scheme, host and any port, and a mismatch stops construction.
        if (vault.Read().Origin != Origin.GetLeftPart(UriPartial.Authority).ToLowerInvariant())
        {
            throw new NativePlayerException("WINDOWS_SESSION_CHANGED");
        }

        // With no handler supplied, redirects, cookies, default credentials and decompression are
        // all off. Because nothing is decompressed, a Content-Encoding header stays visible, and
        // ReadBoundedAsync rejects any response that has one.
        handler ??= new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            AutomaticDecompression = DecompressionMethods.None,
        };
        client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Reads the vault again on every access; nothing is cached in this object.
    /// </summary>
    internal NativeSessionState State => vault.Read();

    /// <summary>
    /// Exposes only the credential's display id, name and epoch, and the enrollment's id, claim
    /// path, expiry and name. No token is included.
    /// </summary>
    internal object Status()
    {
        var state = vault.Read();
        return new
        {
            credential = CredentialMetadata(state.Credential),
            enrollment = EnrollmentMetadata(state.Enrollment),
            device = state.DeviceFingerprint,
        };
    }

    static object? CredentialMetadata(NativeCredential? value) => value is null
        ? null
        : new
        {
            displayId = value.DisplayId,
            name = value.Name,
            epoch = value.Epoch,
        };

    static object? EnrollmentMetadata(NativePendingEnrollment? value) => value is null
        ? null
        : new
        {
            status = "pending",
            id = value.EnrollmentId,
            claimPath = value.ClaimPath,
            expiresAt = value.ExpiresAt,
            name = value.Name,
        };

    internal async Task<object> RegisterAsync(JsonElement payload, CancellationToken cancellationToken)
    {
        // A pairing code is either six digits or TUX- followed by a 3-4 or 4-4 group. It is
        // matched case-insensitively and sent uppercased, so tux-ab1-cd23 becomes TUX-AB1-CD23.
        ExactFields(payload, "name", "pairingCode");
        var code = Text(payload, "pairingCode");
        if (!Regex.IsMatch(code, "^(?:[0-9]{6}|TUX-(?:[A-Z0-9]{3}-[A-Z0-9]{4}|[A-Z0-9]{4}-[A-Z0-9]{4}))$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            throw new NativePlayerException("WINDOWS_PAIRING_CODE_INVALID");
        }
        // The gate is taken only after the input checks, so a malformed code fails without
        // waiting.
        await enrollmentGate.WaitAsync(cancellationToken);
        try
        {
            var before = vault.Read();
            // Checked inside the gate, so a pairing stored by a concurrent call is seen here.
            if (before.Credential is not null)
            {
                throw new NativePlayerException("WINDOWS_ALREADY_PAIRED");
            }
            var name = Name(Text(payload, "name"));
            var requestBody = JsonSerializer.Serialize(new
            {
                pairingCode = code.ToUpperInvariant(),
                device = before.DeviceFingerprint,
                name,
            });
            using var response = await SendAsync("/api/displays/register", HttpMethod.Post,
                null, requestBody, null, cancellationToken);
            // Only 201 counts as success. A 429 maps to the rate-limit code, and every other
            // status maps to the generic failure.
            if (response.StatusCode != HttpStatusCode.Created)
            {
                throw new NativePlayerException(response.StatusCode == HttpStatusCode.TooManyRequests
                    ? "WINDOWS_PAIRING_RATE_LIMITED"
                    : "WINDOWS_PAIRING_FAILED");
            }
            using var document = JsonDocument.Parse(await ReadBoundedAsync(response, 65536, cancellationToken));
            var value = document.RootElement;
            ExactFields(value, "displayId", "token", "name");
            // The epoch is a new random GUID made locally, not taken from the reply. Later calls
            // compare it to notice that this pairing was replaced or revoked while a request was
            // in flight.
            var credential = new NativeCredential(
                Uuid(Text(value, "displayId")),
                Token(Text(value, "token")),
                Name(Text(value, "name")),
                Guid.NewGuid().ToString("D"));
            // Checked just before the write, so a cancelled call leaves the vault unchanged. After
            // Replace returns, the pairing is stored.
            cancellationToken.ThrowIfCancellationRequested();
            // Clearing Enrollment drops any pending enrollment in favour of the new credential.
            vault.Replace(before.Revision, before with { Credential = credential, Enrollment = null });
            return new
            {
                status = "approved",
                displayId = credential.DisplayId,
                name = credential.Name,
                epoch = credential.Epoch,
            };
        }
        finally
        {
            enrollmentGate.Release();
        }
    }

    internal async Task<object> CreateEnrollmentAsync(JsonElement payload, CancellationToken cancellationToken)
    {
        ExactFields(payload, "name");
        var name = Name(Text(payload, "name"));
        await enrollmentGate.WaitAsync(cancellationToken);
        try
        {
            var before = vault.Read();
            if (before.Credential is not null)
            {
                throw new NativePlayerException("WINDOWS_ALREADY_PAIRED");
            }
            // An unexpired pending enrollment is returned as it is instead of requesting a new
            // one, so repeated calls give the same enrollment until it expires.
            if (before.Enrollment is not null &&
                DateTimeOffset.Parse(before.Enrollment.ExpiresAt) > DateTimeOffset.UtcNow)
            {
                return EnrollmentMetadata(before.Enrollment)!;
            }
            using var response = await SendAsync("/api/v1/player-enrollment-requests", HttpMethod.Post,
                null, JsonSerializer.Serialize(new { device = before.DeviceFingerprint, name }), null, cancellationToken);
            // The server must answer 202 Accepted; any other status, including 201, fails.
            if (response.StatusCode != HttpStatusCode.Accepted)
            {
                throw new NativePlayerException("WINDOWS_ENROLLMENT_FAILED");
            }
            using var document = JsonDocument.Parse(await ReadBoundedAsync(response, 65536, cancellationToken));
            var value = document.RootElement;
            ExactFields(value, "status", "enrollmentId", "enrollmentToken", "expiresAt", "name", "claimPath");
            if (Text(value, "status") != "pending")
            {
                throw new NativePlayerException("WINDOWS_RESPONSE_INVALID");
            }
            var id = Uuid(Text(value, "enrollmentId"));
            // The claim path must embed the enrollment id just returned; see ValidateClaim.
            var pending = new NativePendingEnrollment(
                id,
                Token(Text(value, "enrollmentToken")),
                Instant(Text(value, "expiresAt")),
                Name(Text(value, "name")),
                ValidateClaim(Text(value, "claimPath"), id));
            cancellationToken.ThrowIfCancellationRequested();
            vault.Replace(before.Revision, before with { Enrollment = pending });
            return EnrollmentMetadata(pending)!;
        }
        finally
        {
            enrollmentGate.Release();
        }
    }

    internal async Task<object> PollEnrollmentAsync(JsonElement payload, CancellationToken cancellationToken)
    {
        // With no names given, ExactFields accepts only an empty object.
        ExactFields(payload);
        await enrollmentGate.WaitAsync(cancellationToken);
        try
        {
            var before = vault.Read();
            // An already stored credential is reported as approved without contacting the server.
            if (before.Credential is { } approved)
            {
                return new
                {
                    status = "approved",
                    displayId = approved.DisplayId,
                    name = approved.Name,
                    epoch = approved.Epoch,
                };
            }
            // Having no pending enrollment is reported the same way as a lapsed one.
            if (before.Enrollment is not { } pending)
            {
                return new { status = "expired" };
            }
            // A lapsed enrollment is removed from the vault locally before any request is made.
            if (DateTimeOffset.Parse(pending.ExpiresAt) <= DateTimeOffset.UtcNow)
            {
                vault.Replace(before.Revision, before with { Enrollment = null });
                return new { status = "expired" };
            }
            // Polls with the enrollment token as the bearer; it later becomes the credential
            // token.
            using var response = await SendAsync($"/api/v1/player-enrollments/{pending.EnrollmentId}",
                HttpMethod.Get, pending.EnrollmentToken, null, null, cancellationToken);
            // 401, 403 and 404 are treated as the end of this enrollment, so it is dropped and
            // reported as expired. Any other non-200 status throws and keeps the enrollment for
            // the next poll.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            {
                cancellationToken.ThrowIfCancellationRequested();
                vault.Replace(before.Revision, before with { Enrollment = null });
                return new { status = "expired" };
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new NativePlayerException("WINDOWS_ENROLLMENT_FAILED");
            }
            using var document = JsonDocument.Parse(await ReadBoundedAsync(response, 65536, cancellationToken));
            var value = document.RootElement;
            var status = Text(value, "status");
            // A still-pending reply must name this enrollment and carry displayId as JSON null;
            // the stored enrollment is then reported unchanged.
            if (status == "pending")
            {
                ExactFields(value, "id", "status", "name", "expiresAt", "displayId");
                if (Uuid(Text(value, "id")) != pending.EnrollmentId ||
                    value.GetProperty("displayId").ValueKind != JsonValueKind.Null)
                {
                    throw new NativePlayerException("WINDOWS_RESPONSE_INVALID");
                }
                return EnrollmentMetadata(pending)!;
            }
            ExactFields(value, "id", "status", "name", "expiresAt", "displayId");
            // For a non-pending reply, id and expiresAt must match the stored values. Instant
            // returns its input, so expiresAt is compared as an exact string.
            if (Uuid(Text(value, "id")) != pending.EnrollmentId ||
                Instant(Text(value, "expiresAt")) != pending.ExpiresAt)
            {
                throw new NativePlayerException("WINDOWS_RESPONSE_INVALID");
            }
            // After pending is handled, only approved is accepted; any other status is rejected.
            if (status != "approved")
            {
                throw new NativePlayerException("WINDOWS_RESPONSE_INVALID");
            }
            // The display id and name come from the reply, the token is the enrollment token, and
            // the epoch is freshly generated.
            var credential = new NativeCredential(
                Uuid(Text(value, "displayId")),
                pending.EnrollmentToken,
                Name(Text(value, "name")),
                Guid.NewGuid().ToString("D"));
            cancellationToken.ThrowIfCancellationRequested();
            vault.Replace(before.Revision, before with { Credential = credential, Enrollment = null });
            return new
            {
                status = "approved",
                displayId = credential.DisplayId,
                name = credential.Name,
                epoch = credential.Epoch,
            };
        }
        finally
        {
            enrollmentGate.Release();
        }
    }

    internal async Task<NativeHttpResult> FetchAsync(JsonElement payload, CancellationToken cancellationToken)
    {
        // Order matters. The plan is validated first, and the response is read with a 4 MiB cap. A
        // recognized 401 then revokes the credential, and the body is scanned for the token. Only
        // then is the epoch compared, so a session replaced during the request throws instead of
        // returning its data.
        var plan = ValidateFetch(payload);
        var before = RequirePaired();
        using var response = await SendAsync(plan.Path, plan.Method, before.Credential!.Token, plan.Body,
            plan.Headers, cancellationToken);
        var body = await ReadBoundedAsync(response, 4 * 1024 * 1024, cancellationToken);
        CheckAuthorizedResponse(response, plan.Path, body, before.Credential);
        // A non-empty body must parse as JSON up to depth 64. It is rejected if any string value
        // or property name contains the bearer token.
        if (body.Length > 0)
        {
            using var parsed = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 64 });
            if (ContainsSecret(parsed.RootElement, before.Credential.Token))
            {
                throw new NativePlayerException("WINDOWS_RESPONSE_INVALID");
            }
        }
        if (vault.Read().Credential?.Epoch != before.Credential.Epoch)
        {
            throw new NativePlayerException("WINDOWS_SESSION_CHANGED");
        }
        // Only a 200 desired-state response is cached. A 304 or any other status leaves the
        // previous manifest in place.
        if (plan.Path == "/api/v1/player/desired-state" && response.StatusCode == HttpStatusCode.OK)
        {
            using var parsedManifest = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 64 });
            if (parsedManifest.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new NativePlayerException("WINDOWS_RESPONSE_INVALID");
            }
            lock (manifestSync)
            {
                // Clone keeps the element usable after parsedManifest is disposed. The recorded
                // epoch is the one the request was sent with.
                desiredManifest = parsedManifest.RootElement.Clone();
                desiredEpoch = before.Credential.Epoch;
            }
        }
        return new NativeHttpResult((int)response.StatusCode, FilterResponseHeaders(response), body);
    }

    /// <summary>
    /// Looks up each allowed name first in the response headers, then in the content headers, and
    /// joins several values with ", ". A header is dropped if the joined text is over 4096
    /// characters or contains a control character. Header lookup ignores case, so result keys
    /// always use the lowercase spelling from ResponseHeaders.
    /// </summary>
    static Dictionary<string, string> FilterResponseHeaders(HttpResponseMessage response)
    {
        var result = new Dictionary<string, string>();
        foreach (var name in ResponseHeaders)
        {
            if ((response.Headers.TryGetValues(name, out var values) ||
                response.Content.Headers.TryGetValues(name, out values)) &&
                string.Join(", ", values) is { Length: <= 4096 } value &&
                value.All(character => !char.IsControl(character)))
            {
                result[name] = value;
            }
        }
        return result;
    }

    /// <summary>
    /// Rejects early when the declared length is above maximum or any content encoding is set. It
    /// then copies in 16 KiB chunks and throws as soon as the total would pass maximum. With
    /// maximum 65536, four full chunks reach exactly 65536 and pass, while one more byte throws.
    /// This holds even when no length is declared.
    /// </summary>
    static async Task<string> ReadBoundedAsync(
        HttpResponseMessage response,
        int maximum,
        CancellationToken cancellationToken)
    {
        if (response.Content.Headers.ContentLength > maximum ||
            response.Content.Headers.ContentEncoding.Count != 0)
        {
            throw new NativePlayerException("WINDOWS_RESPONSE_INVALID");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var result = new MemoryStream();
        var buffer = new byte[16384];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) != 0)
        {
            if (result.Length + read > maximum)
            {
                throw new NativePlayerException("WINDOWS_RESPONSE_INVALID");
            }
            result.Write(buffer, 0, read);
        }
        // throwOnInvalidBytes makes malformed UTF-8 throw instead of being replaced with U+FFFD.
        var strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        // GetBuffer avoids a copy; only its first Length bytes are data.
        return strict.GetString(result.GetBuffer(), 0, checked((int)result.Length));
    }

    internal static RequestPlan ValidateFetch(JsonElement payload)
    {
        ExactFields(payload, "path", "method", "headers", "body");
        var path = Text(payload, "path");
        // The path must be absolute on the origin. A leading // would make new Uri(Origin, path)
        // resolve to another host. Control characters, '#', '\', any "..", and any '%' before the
        // query are also rejected.
        if (path.Length > 2048 || !path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal) ||
            path.Any(character => char.IsControl(character) || character is '#' or '\\') ||
            path.Contains("..", StringComparison.Ordinal) || path.Split('?')[0].Contains('%'))
        {
            throw new NativePlayerException("WINDOWS_DESTINATION_REJECTED");
        }
        // Splits at the first '?'. For /api/v1/player/time?x=1 the route is /api/v1/player/time
        // and the query is x=1, which then fails that route's "query is null" condition.
        var split = path.IndexOf('?');
        var route = split < 0 ? path : path[..split];
        var query = split < 0 ? null : path[(split + 1)..];
        var method = Text(payload, "method");
        var bodyElement = payload.GetProperty("body");
        // The body must be a JSON null or a string; a JSON object is not accepted here.
        string? body = bodyElement.ValueKind switch
        {
            JsonValueKind.Null => null,
            JsonValueKind.String => bodyElement.GetString(),
            _ => throw new NativePlayerException("WINDOWS_REQUEST_INVALID"),
        };
        string[] allowed;
        // Each allowed route fixes its method, whether a query is allowed, and which request
        // headers may be sent. Anything else is rejected.
        if (method == "GET" && query is null && route == "/api/v1/player/desired-state")
        {
            allowed = ["accept", "if-none-match", "x-player-capabilities"];
        }
        else if (method == "GET" && query is null && route == "/api/v1/player/time")
        {
            allowed = ["accept"];
        }
        else if (method == "GET" && query is null && route == "/api/v1/player/standby-presentation")
        {
            allowed = ["accept"];
        }
        else if (method == "GET" && query is null && QueuePath.IsMatch(route))
        {
            allowed = ["accept"];
        }
        else if (method == "GET" && RoomPath.IsMatch(route) && ValidRoomQuery(query))
        {
            allowed = ["accept"];
        }
        else if (method == "GET" && WayfindingPath.IsMatch(route) && ValidWayfindingQuery(query))
        {
            allowed = ["accept"];
        }
        else if (method == "POST" && query is null && route == "/api/v1/player/heartbeat")
        {
            allowed = ["content-type"];
        }
        else
        {
            throw new NativePlayerException("WINDOWS_DESTINATION_REJECTED");
        }
        var rawHeaders = payload.GetProperty("headers");
        if (rawHeaders.ValueKind != JsonValueKind.Object)
        {
            throw new NativePlayerException("WINDOWS_HEADER_REJECTED");
        }
        var headers = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in rawHeaders.EnumerateObject())
        {
            // Names are lowercased before the allow-list check, so "Accept" and "accept" count as
            // the same header, and sending both fails TryAdd as a duplicate.
            var name = item.Name.ToLowerInvariant();
            if (!allowed.Contains(name) || item.Value.ValueKind != JsonValueKind.String)
            {
                throw new NativePlayerException("WINDOWS_HEADER_REJECTED");
            }
            var value = item.Value.GetString()!;
            if (value.Length > 4096 || value.Any(char.IsControl) || !headers.TryAdd(name, value))
            {
                throw new NativePlayerException("WINDOWS_HEADER_REJECTED");
            }
        }
        // GET must have no body. POST must declare content-type exactly application/json and have
        // a non-null body of at most 128 KiB of UTF-8 bytes, which parses as a JSON object at most
        // 32 deep.
        if (method == "GET")
        {
            if (body is not null)
            {
                throw new NativePlayerException("WINDOWS_REQUEST_INVALID");
            }
        }
        else
        {
            if (!headers.TryGetValue("content-type", out var contentType) ||
                contentType != "application/json" || body is null ||
                Encoding.UTF8.GetByteCount(body) > 128 * 1024)
            {
                throw new NativePlayerException("WINDOWS_REQUEST_INVALID");
            }
            using var parsed = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 32 });
            if (parsed.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new NativePlayerException("WINDOWS_REQUEST_INVALID");
            }
        }
        return new RequestPlan(path, new HttpMethod(method), headers, body);
    }

    /// <summary>
    /// The query must equal "refreshSeconds=" plus the parsed number's own text, which rules out
    /// leading zeros, signs and spaces. For example, refreshSeconds=060 parses to 60 but fails,
    /// refreshSeconds=60 passes, and refreshSeconds=10 fails the 15–900 range.
    /// </summary>
    static bool ValidRoomQuery(string? query) =>
        query is not null && query.StartsWith("refreshSeconds=", StringComparison.Ordinal) &&
        int.TryParse(query["refreshSeconds=".Length..], out var seconds) &&
        seconds is >= 15 and <= 900 && query == "refreshSeconds=" +
        seconds.ToString();

    /// <summary>
    /// Requires exactly four parameters in this fixed order. Both ids start with a letter or digit,
    /// and %3A (an encoded colon) is the only escape allowed in them. accessible must be true or
    /// false, and locale must be de, en or nl. For example,
    /// startPointId=a&amp;destinationId=b%3A1&amp;accessible=true&amp;locale=en passes, while
    /// swapping the first two parameters fails.
    /// </summary>
    static bool ValidWayfindingQuery(string? query)
    {
        if (query is null)
        {
            return false;
        }
        var parts = query.Split('&');
        if (parts.Length != 4)
        {
            return false;
        }
        string[] names = ["startPointId", "destinationId", "accessible", "locale"];
        var values = new string[4];
        for (var index = 0; index < 4; index++)
        {
            if (!parts[index].StartsWith(names[index] + "=", StringComparison.Ordinal))
            {
                return false;
            }
            values[index] = parts[index][(names[index].Length + 1)..];
        }
        return values.Take(2).All(value =>
                Regex.IsMatch(value, "^[A-Za-z0-9](?:[A-Za-z0-9._-]|%3A){0,119}$",
                    RegexOptions.CultureInvariant)) &&
               values[2] is "true" or "false" &&
               values[3] is "de" or "en" or "nl";
    }

    /// <summary>
    /// Returns the live response with its headers read and its body unread; the caller receives and
    /// must dispose it. A positive offset adds an open-ended Range header, so 1048576 sends
    /// "bytes=1048576-". A zero or null offset sends none, and a negative one is rejected.
    /// </summary>
    internal async Task<HttpResponseMessage> SendMediaAsync(
        string path,
        long? offset,
        CancellationToken cancellationToken)
    {
        if (!IsProtectedMediaPath(path) || offset is < 0)
        {
            throw new NativePlayerException("WINDOWS_DESTINATION_REJECTED");
        }
        var before = RequirePaired();
        var headers = new Dictionary<string, string>();
        if (offset is > 0)
        {
            headers["range"] = $"bytes={offset.Value.ToString(CultureInfo.InvariantCulture)}-";
        }
        var response = await SendAsync(path, HttpMethod.Get, before.Credential!.Token, null, headers, cancellationToken);
        try
        {
            // Any exception here, including the session-change check, disposes the response before
            // rethrowing.
            if (vault.Read().Credential?.Epoch != before.Credential.Epoch)
            {
                throw new NativePlayerException("WINDOWS_SESSION_CHANGED");
            }
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    internal static bool IsProtectedMediaPath(string path) => MediaPath.IsMatch(path);

    /// <summary>
    /// Throws the revoked code when no credential is stored; otherwise returns the whole state as
    /// read.
    /// </summary>
    NativeSessionState RequirePaired()
    {
        var state = vault.Read();
        return state.Credential is null
            ? throw new NativePlayerException("MODERN_CREDENTIAL_REVOKED")
            : state;
    }

    /// <summary>
    /// Revokes only when all of these hold: status 401, a path of desired-state or heartbeat,
    /// content type application/problem+json, and a body object with status 401 and the exact code
    /// and type strings. Any other 401 returns normally and reaches the caller as a plain status.
    /// </summary>
    void CheckAuthorizedResponse(
        HttpResponseMessage response,
        string path,
        string body,
        NativeCredential credential)
    {
        if (response.StatusCode != HttpStatusCode.Unauthorized ||
            path is not ("/api/v1/player/desired-state" or "/api/v1/player/heartbeat") ||
            response.Content.Headers.ContentType?.MediaType != "application/problem+json")
        {
            return;
        }
        // GetString throws InvalidOperationException when code or type is not a string. That case
        // is caught together with parse errors.
        try
        {
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 8 });
            var value = document.RootElement;
            if (value.ValueKind != JsonValueKind.Object ||
                !value.TryGetProperty("status", out var status) ||
                !status.TryGetInt32(out var statusCode) || statusCode != 401 ||
                !value.TryGetProperty("code", out var code) ||
                code.GetString() != "player_unauthorized" ||
                !value.TryGetProperty("type", out var type) ||
                type.GetString() != "urn:rennevan:problem:player_unauthorized")
            {
                return;
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return; // The original request status remains intact on ordinary transport corruption.
        }
        // Revocation is tied to the epoch the request used. Clearing the cache makes
        // RequireDesiredManifest fail afterwards.
        vault.Revoke(credential.Epoch);
        lock (manifestSync)
        {
            desiredManifest = null;
            desiredEpoch = null;
        }
        throw new NativePlayerException("MODERN_CREDENTIAL_REVOKED");
    }

    /// <summary>
    /// Returns a copy of the cached manifest only if it was fetched under the current credential's
    /// epoch and its integrity.digest string exactly equals the given digest. Otherwise it throws,
    /// including when nothing is cached.
    /// </summary>
    internal JsonElement RequireDesiredManifest(string digest)
    {
        var state = RequirePaired();
        lock (manifestSync)
        {
            if (desiredEpoch == state.Credential!.Epoch &&
                desiredManifest is { } manifest &&
                manifest.TryGetProperty("integrity", out var integrity) &&
                integrity.TryGetProperty("digest", out var declared) &&
                declared.GetString() == digest)
            {
                return manifest.Clone();
            }
        }
        throw new NativePlayerException("WINDOWS_MANIFEST_NOT_AUTHORIZED");
    }

    /// <summary>
    /// Searches every string value and property name at any depth for the token as an ordinal
    /// substring. Numbers, booleans and nulls never match.
    /// </summary>
    static bool ContainsSecret(JsonElement value, string secret) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString()!.Contains(secret, StringComparison.Ordinal),
        JsonValueKind.Array => value.EnumerateArray().Any(item => ContainsSecret(item, secret)),
        JsonValueKind.Object => value.EnumerateObject().Any(property =>
            property.Name.Contains(secret, StringComparison.Ordinal) ||
            ContainsSecret(property.Value, secret)),
        _ => false,
    };

    /// <summary>
    /// Resolves the path against Origin, attaches a UTF-8 JSON body when one is given, and adds the
    /// bearer token when one is given. A caller's content-type is skipped because StringContent
    /// already sets application/json. Other headers are added without validation, and any the
    /// request headers refuse throw. The call returns once headers arrive, leaving the body to the
    /// caller.
    /// </summary>
    async Task<HttpResponseMessage> SendAsync(
        string path,
        HttpMethod method,
        string? token,
        string? body,
        IReadOnlyDictionary<string, string>? headers,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, new Uri(Origin, path));
        if (body is not null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (headers is not null)
        {
            foreach (var (name, value) in headers)
            {
                if (name == "content-type")
                {
                    continue;
                }
                if (!request.Headers.TryAddWithoutValidation(name, value))
                {
                    throw new NativePlayerException("WINDOWS_HEADER_REJECTED");
                }
            }
        }
        return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    /// <summary>
    /// The value must be an object holding exactly these property names, each once.
    /// </summary>
    internal static void ExactFields(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new NativePlayerException("WINDOWS_REQUEST_INVALID");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (Array.IndexOf(names, property.Name) < 0 || !seen.Add(property.Name)) throw new NativePlayerException("WINDOWS_REQUEST_INVALID");
        }
        // Only listed names are admitted and each at most once, so an equal count means none is
        // missing. With names (name, pairingCode), a payload holding only name gives 1 against 2
        // and throws.
        if (seen.Count != names.Length) throw new NativePlayerException("WINDOWS_REQUEST_INVALID");
    }

    /// <summary>
    /// A missing property or a non-string value throws the invalid-request code.
    /// </summary>
    internal static string Text(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out var item) || item.ValueKind != JsonValueKind.String)
        {
            throw new NativePlayerException("WINDOWS_REQUEST_INVALID");
        }
        return item.GetString()!;
    }

    /// <summary>
    /// Uses the same lowercase, version- and variant-restricted pattern as the path regexes.
    /// </summary>
    internal static string Uuid(string value) =>
        Regex.IsMatch(value, $"^{UuidPattern}$", RegexOptions.CultureInvariant)
            ? value
            : throw new NativePlayerException("WINDOWS_RESPONSE_INVALID");

    /// <summary>
    /// Requires exactly 43 characters from A–Z, a–z, 0–9, '_' and '-'.
    /// </summary>
    internal static string Token(string value) =>
        Regex.IsMatch(value, "^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant)
            ? value
            : throw new NativePlayerException("WINDOWS_RESPONSE_INVALID");

    /// <summary>
    /// Rejects blank text, text over 255 characters, and text with control characters. Length is
    /// checked before trimming, and the trimmed text is returned.
    /// </summary>
    internal static string Name(string value) =>
        string.IsNullOrWhiteSpace(value) || value.Length > 255 || value.Any(char.IsControl)
            ? throw new NativePlayerException("WINDOWS_RESPONSE_INVALID")
            : value.Trim();

    /// <summary>
    /// Requires date, time with seconds, an optional 1–9 fraction digits, and Z or a ±hh:mm offset,
    /// at most 64 characters, and the value must parse. The original string is returned unchanged.
    /// </summary>
    internal static string Instant(string value)
    {
        if (value.Length > 64 || !Regex.IsMatch(value,
                @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,9})?(?:Z|[+-]\d{2}:\d{2})$",
                RegexOptions.CultureInvariant) ||
            !DateTimeOffset.TryParse(value, out _))
        {
            throw new NativePlayerException("WINDOWS_RESPONSE_INVALID");
        }
        return value;
    }

    /// <summary>
    /// For id X, the value must be "/cms#claim=X." followed by exactly 43 token characters.
    /// Uuid(id) throws first if the id is not a UUID.
    /// </summary>
    internal static string ValidateClaim(string value, string id)
    {
        var prefix = $"/cms#claim={Uuid(id)}.";
        if (!value.StartsWith(prefix, StringComparison.Ordinal) || value.Length != prefix.Length + 43)
        {
            throw new NativePlayerException("WINDOWS_RESPONSE_INVALID");
        }
        Token(value[prefix.Length..]);
        return value;
    }

    /// <summary>
    /// HttpClient(handler) disposes its handler by default, so this also releases the handler
    /// passed to the constructor.
    /// </summary>
    public void Dispose()
    {
        client.Dispose();
        enrollmentGate.Dispose();
    }

    /// <summary>
    /// Path keeps any query string, and Headers keys are lowercase names from the route's
    /// allow-list.
    /// </summary>
    internal sealed record RequestPlan(
        string Path,
        HttpMethod Method,
        Dictionary<string, string> Headers,
        string? Body);
}
