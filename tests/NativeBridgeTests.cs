/*
 * Sends request envelopes through NativeBridge.HandleAsync and checks the response codes, the
 * vault contents and the media store. The CMS is faked by a Cms handler that logs every request
 * and answers with whatever function the `cms` field holds at that moment, so a test can change
 * the CMS's answers midway. Each test gets its own profile folder with an EncryptedSessionVault, a
 * NativeCmsSession and a media store, and Dispose removes them all. Pair and DesiredState set up a
 * paired session and an authorized manifest, which the later tests depend on.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CyvoNo.Player.Windows;
using Xunit;

namespace Veldenex.Tests;

/// <summary>The page's jobs through NativeBridge, NativeCmsSession, the vault and the media store, as PlayerForm joins them.</summary>
public sealed class NativeBridgeTests : IDisposable
{
	static readonly Uri Origin = new("https://cloud.example/");
	/// <summary>
	/// Static, so every test in one run shares the same display id; the token is 43 characters
	/// long.
	/// </summary>
	static readonly string Token = new('t', 43), DisplayId = Guid.NewGuid().ToString("D");
	/// <summary>
	/// A unique temporary folder per test instance; it holds the vault file and every media root.
	/// </summary>
	readonly string profile = Signing.Folder();
	/// <summary>
	/// Lets tests inspect headers that were sent, such as Authorization and Range, through
	/// requests[^1].
	/// </summary>
	readonly List<HttpRequestMessage> requests = new();
	/// <summary>
	/// The CMS answers 404 until a test assigns its own function.
	/// </summary>
	Func<HttpRequestMessage, HttpResponseMessage> cms = _ => new(HttpStatusCode.NotFound);
	readonly NativeCmsSession session;
	readonly NativeBridge bridge;

	public NativeBridgeTests()
	{
		// The lambda reads the `cms` field on each request, so a later assignment takes effect at
		// once.
		session = new NativeCmsSession(new EncryptedSessionVault(profile, Origin), Origin, new Cms(request => { requests.Add(request); return cms(request); }));
		bridge = Bridge(new DurableMediaStore(Path.Combine(profile, "media"), session));
	}
	public void Dispose() { session.Dispose(); Directory.Delete(profile, true); }

	/// <summary>
	/// Every bridge shares the one session, so pairing and manifests carry over, while each can
	/// have its own media store.
	/// </summary>
	NativeBridge Bridge(DurableMediaStore media) => new(session, new ActivityExecutor(PlayerConfiguration.Default), media);

	/// <summary>
	/// The type parameter lets tests answer with application/problem+json.
	/// </summary>
	static HttpResponseMessage Json(HttpStatusCode status, object body, string type = "application/json") =>
		new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, type) };

	static async Task<JsonElement> Call(NativeBridge bridge, string operation, object payload)
	{
		// Each request is wrapped in a version 1 envelope with id "r1"; the response must echo
		// that id and the response type.
		string answer = await bridge.HandleAsync(JsonSerializer.Serialize(new { type = "veldenex-windows-request", version = 1, id = "r1", operation, payload }), default);
		JsonElement root = JsonDocument.Parse(answer).RootElement;
		Assert.Equal(("veldenex-windows-response", "r1"), (root.GetProperty("type").GetString(), root.GetProperty("id").GetString()));
		return root;
	}
	Task<JsonElement> Call(string operation, object payload) => Call(bridge, operation, payload);
	/// <summary>
	/// Maps a response to its error code, or to "ok" on success.
	/// </summary>
	static string Error(JsonElement answer) => answer.GetProperty("ok").GetBoolean() ? "ok" : answer.GetProperty("error").GetString()!;
	/// <summary>
	/// Throws with the error code so that a failing test reports why the bridge refused.
	/// </summary>
	static JsonElement Result(JsonElement answer) => answer.GetProperty("ok").GetBoolean() ? answer.GetProperty("result") : throw new Xunit.Sdk.XunitException(Error(answer));

	async Task Pair()
	{
		// Registration is approved with 201 only when the register path is called and the body
		// holds the code "123456"; anything else gets 400.
		cms = request => request.RequestUri!.AbsolutePath == "/api/displays/register" && request.Content!.ReadAsStringAsync().Result.Contains("\"123456\"")
			? Json(HttpStatusCode.Created, new { displayId = DisplayId, token = Token, name = "Lobby" })
			: new(HttpStatusCode.BadRequest);
		Assert.Equal("approved", Result(await Call("session.register", new { name = "Lobby", pairingCode = "123456" })).GetProperty("status").GetString());
	}

	/// <summary>
	/// The payload shape cms.fetch expects: a GET with no headers and no body.
	/// </summary>
	static object Fetch(string path) => new { path, method = "GET", headers = new { }, body = (string?)null };

	[Fact]
	public async Task Pairing_keeps_the_credential_in_the_vault_and_refuses_a_second_pairing_or_an_invalid_code()
	{
		// A two-digit code is refused with WINDOWS_PAIRING_CODE_INVALID.
		Assert.Equal("WINDOWS_PAIRING_CODE_INVALID", Error(await Call("session.register", new { name = "Lobby", pairingCode = "12" })));
		await Pair();
		Assert.Equal(DisplayId, Result(await Call("session.status", new { })).GetProperty("credential").GetProperty("displayId").GetString());
		// A separate vault instance over the same profile reads the token back, so the credential
		// was written to disk.
		Assert.Equal(Token, new EncryptedSessionVault(profile, Origin).Read().Credential!.Token);
		Assert.Equal("WINDOWS_ALREADY_PAIRED", Error(await Call("session.register", new { name = "Lobby", pairingCode = "123456" })));
	}

	[Fact]
	public void The_vault_writes_only_over_the_revision_it_read_and_revokes_only_the_same_epoch()
	{
		var vault = new EncryptedSessionVault(profile, Origin);
		NativeSessionState first = vault.Read();
		// Replace succeeds only with the revision that Read returned. The credential's fourth
		// value, "e1", is the epoch that Revoke compares against.
		vault.Replace(first.Revision, first with { Credential = new(DisplayId, Token, "Lobby", "e1") });
		// Latin1 maps each byte to one character, so a token stored in plain text would show up in
		// this string.
		Assert.DoesNotContain(Token, Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(profile, "session.bin"))));
		// `first.Revision` is stale after the write above, so a second Replace with it is refused.
		Assert.Equal("WINDOWS_SESSION_CHANGED", Assert.Throws<NativePlayerException>(() => vault.Replace(first.Revision, first)).Code);
		// A revoke for epoch "e2" doesn't match "e1" and leaves the credential in place.
		vault.Revoke("e2");
		Assert.NotNull(vault.Read().Credential);
		vault.Revoke("e1");
		// Revoking the matching epoch removes the credential but keeps the device fingerprint.
		Assert.Equal((first.DeviceFingerprint, null), (vault.Read().DeviceFingerprint, vault.Read().Credential));
	}

	[Fact]
	public async Task Enrollment_is_pending_until_the_cms_approves_it()
	{
		string id = Guid.NewGuid().ToString("D"), expiresAt = DateTimeOffset.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ");
		bool approved = false;
		// POST creates the enrollment and returns 202 with a pending status. Any other method
		// polls it and reports approved, with the display id, once `approved` is set.
		cms = request => request.Method == HttpMethod.Post
			? Json(HttpStatusCode.Accepted, new { status = "pending", enrollmentId = id, enrollmentToken = Token, expiresAt, name = "Lobby", claimPath = $"/cms#claim={id}.{new string('c', 43)}" })
			: Json(HttpStatusCode.OK, new { id, status = approved ? "approved" : "pending", name = "Lobby", expiresAt, displayId = approved ? DisplayId : null });
		Assert.Equal("pending", Result(await Call("session.enrollment.create", new { name = "Lobby" })).GetProperty("status").GetString());
		Assert.Equal("pending", Result(await Call("session.enrollment.poll", new { })).GetProperty("status").GetString());
		approved = true;
		JsonElement result = Result(await Call("session.enrollment.poll", new { }));
		Assert.Equal(("approved", DisplayId), (result.GetProperty("status").GetString(), result.GetProperty("displayId").GetString()));
		// The last request is the approving poll, and it carried the enrollment token as a bearer
		// credential.
		Assert.Equal($"Bearer {Token}", requests[^1].Headers.Authorization!.ToString());
	}

	[Fact]
	public async Task Fetch_returns_the_desired_state_keeps_its_manifest_and_a_revocation_clears_the_credential()
	{
		await Pair();
		string body = """{"integrity":{"digest":"d1"},"assets":[]}""";
		cms = _ => new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
		JsonElement result = Result(await Call("cms.fetch", Fetch("/api/v1/player/desired-state")));
		// The bridge returns the CMS status and the raw body text unchanged.
		Assert.Equal((200, body), (result.GetProperty("status").GetInt32(), result.GetProperty("body").GetString()));
		// A fetch of the desired state leaves its manifest in the session under its integrity
		// digest "d1".
		Assert.Equal("d1", session.RequireDesiredManifest("d1").GetProperty("integrity").GetProperty("digest").GetString());
		// Paths outside the player API are refused before they reach the CMS.
		Assert.Equal("WINDOWS_DESTINATION_REJECTED", Error(await Call("cms.fetch", Fetch("/api/v1/admin/users"))));

		cms = _ => Json(HttpStatusCode.Unauthorized, new { type = "urn:rennevan:problem:player_unauthorized", status = 401, code = 5 }, "application/problem+json");
		// A 401 problem whose code is a number is passed through as a normal 401 result.
		Assert.Equal(401, Result(await Call("cms.fetch", Fetch("/api/v1/player/desired-state"))).GetProperty("status").GetInt32());
		cms = _ => Json(HttpStatusCode.Unauthorized, new { type = "urn:rennevan:problem:player_unauthorized", status = 401, code = "player_unauthorized" }, "application/problem+json");
		// A 401 problem with the string code player_unauthorized is treated as a revocation. The
		// credential is cleared and the stored manifest is dropped, as the next lines check.
		Assert.Equal("MODERN_CREDENTIAL_REVOKED", Error(await Call("cms.fetch", Fetch("/api/v1/player/desired-state"))));
		Assert.Equal(JsonValueKind.Null, Result(await Call("session.status", new { })).GetProperty("credential").ValueKind);
		Assert.Throws<NativePlayerException>(() => session.RequireDesiredManifest("d1"));
	}

	[Fact]
	public async Task An_unknown_operation_and_a_malformed_payload_are_refused()
	{
		Assert.Equal("WINDOWS_REQUEST_INVALID", Error(await Call("session.delete", new { })));
		// An extra property in the payload is refused just like an unknown operation.
		Assert.Equal("WINDOWS_REQUEST_INVALID", Error(await Call("session.status", new { extra = 1 })));
	}

	[Fact]
	public async Task Activities_run_under_an_allowed_root_only_and_are_killed_past_their_timeout()
	{
		string root = Directory.CreateDirectory(Path.Combine(profile, "allowed")).FullName;
		// Writes a /bin/sh script marked executable with SetUnixFileMode, so this test needs a
		// Unix-like host.
		string Script(string directory, string body)
		{
			string path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".sh");
			File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
			File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			return path;
		}
		// The "exit" script exits with its first argument, so the argument "7" yields exit code 7.
		// "slow" sleeps 30 s against a limit of 1. "outside" sits in the profile folder, not under
		// the allowed root.
		var configuration = PlayerConfiguration.Default with
		{
			AllowedExecutableRoots = [root],
			Executables = [new("exit", Script(root, "exit \"$1\"")), new("slow", Script(root, "sleep 30")), new("outside", Script(profile, "exit 0"))],
			Activities = [new("exit", "exit", ["7"]), new("slow", "slow", [], 1), new("outside", "outside", [])],
		};
		NativeBridge bridge = new(session, new ActivityExecutor(configuration), new DurableMediaStore(Path.Combine(profile, "media"), session));
		Assert.Equal(7, Result(await Call(bridge, "activity.run", new { activityId = "exit" })).GetProperty("exitCode").GetInt32());
		Assert.Equal("WINDOWS_ACTIVITY_REJECTED", Error(await Call(bridge, "activity.run", new { activityId = "outside" })));
		// With the drive root allowed, the profile folder falls under it, so "outside" runs and
		// exits with 0.
		NativeBridge underDriveRoot = new(session, new ActivityExecutor(configuration with { AllowedExecutableRoots = [Path.GetPathRoot(root)!] }), new DurableMediaStore(Path.Combine(profile, "media"), session));
		Assert.Equal(0, Result(await Call(underDriveRoot, "activity.run", new { activityId = "outside" })).GetProperty("exitCode").GetInt32());
		var watch = System.Diagnostics.Stopwatch.StartNew();
		Assert.Equal("WINDOWS_ACTIVITY_TIMEOUT", Error(await Call(bridge, "activity.run", new { activityId = "slow" })));
		// Finishing well under the script's 30 s sleep shows the process was killed rather than
		// waited on.
		Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
	}

	/// <summary>A desired state with two assets, served by the CMS; the first answer for the second asset is cut short.</summary>
	async Task<(string A, byte[] AContent, string B, byte[] BContent)> DesiredState(bool corrupt = false)
	{
		await Pair();
		// Asset A is 11 bytes and asset B is 31 bytes; the quota test relies on these sizes.
		byte[] a = Encoding.UTF8.GetBytes("first asset"), b = Encoding.UTF8.GetBytes("second asset, sent in two parts");
		string idA = Guid.NewGuid().ToString("D"), idB = Guid.NewGuid().ToString("D");
		// Each manifest entry carries the asset's size and its lowercase hex SHA-256, taken from
		// the real bytes.
		var assets = new[] { (idA, a), (idB, b) }.Select(item => new { id = item.Item1, uri = "/api/v1/player/media/" + item.Item1, type = "image", mimeType = "image/png", size = item.Item2.Length, sha256 = Signing.Hash(item.Item2) });
		string body = JsonSerializer.Serialize(new { integrity = new { digest = "d1" }, assets });
		// Shared by the closure below, so only the first full request for B is cut short, once per
		// DesiredState call.
		bool cut = false;
		cms = request =>
		{
			string path = request.RequestUri!.AbsolutePath;
			if (path == "/api/v1/player/desired-state") return new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
			// With corrupt set, B is served as zeros of the same length, so sizes match but the
			// hash doesn't.
			byte[] content = path.EndsWith(idA) ? a : corrupt ? new byte[b.Length] : b;
			// A Range request gets 206 with the bytes from its offset onward, which is how a
			// partly downloaded file resumes.
			if (request.Headers.Range?.Ranges.Single().From is long from)
				return new(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(content[(int)from..]) };
			// Cuts B to its first 10 bytes under a 200 status, which leaves an incomplete
			// download.
			if (path.EndsWith(idB) && !cut) { cut = true; return new(HttpStatusCode.OK) { Content = new ByteArrayContent(content[..10]) }; }
			return new(HttpStatusCode.OK) { Content = new ByteArrayContent(content) };
		};
		// Fetching the manifest through the bridge authorizes digest "d1" for staging.
		Result(await Call("cms.fetch", Fetch("/api/v1/player/desired-state")));
		return ("/api/v1/player/media/" + idA, a, "/api/v1/player/media/" + idB, b);
	}

	/// <summary>
	/// Staging payload for manifest "d1" into generation "g1" with no playlist selected.
	/// </summary>
	static object Stage => new { digest = "d1", generationId = "g1", selectedPlaylistId = (string?)null };

	[Fact]
	public async Task Media_is_staged_resumed_activated_and_served()
	{
		var (a, aContent, b, bContent) = await DesiredState();
		var media = new DurableMediaStore(Path.Combine(profile, "served"), session);
		NativeBridge bridge = Bridge(media);
		// The first stage fails because B arrives with only 10 of its 31 bytes.
		Assert.Equal("WINDOWS_MEDIA_DOWNLOAD_INCOMPLETE", Error(await Call(bridge, "media.stage", Stage)));
		Assert.True(Result(await Call(bridge, "media.stage", Stage)).GetProperty("usedBytes").GetInt64() > 0);
		// The second stage resumed B from byte 10 instead of downloading it again.
		Assert.Equal("bytes=10-", requests[^1].Headers.Range!.ToString());
		// Staged media can't be opened until its generation is activated.
		Assert.Null(media.Open(a));
		Assert.Equal("g1", Result(await Call(bridge, "media.activate", new { generationId = "g1" })).GetProperty("activeGenerationId").GetString());

		foreach (var (path, content) in new[] { (a, aContent), (b, bContent) })
		{
			NativeMediaResponse response = media.Open(path)!;
			using var copy = new MemoryStream();
			using (response.Content) response.Content.CopyTo(copy);
			Assert.Equal((200, "image/png"), (response.StatusCode, response.ContentType));
			Assert.Equal(content, copy.ToArray());
			// The response carries the length of the whole asset as a Content-Length header.
			Assert.Contains($"Content-Length: {content.Length}\r\n", response.Headers);
		}
	}

	[Fact]
	public async Task Media_of_an_unsent_manifest_a_wrong_digest_or_past_the_quota_is_refused()
	{
		await DesiredState(corrupt: true);
		// Digest "d2" was never fetched, so the session refuses to stage it.
		Assert.Equal("WINDOWS_MANIFEST_NOT_AUTHORIZED", Error(await Call("media.stage", new { digest = "d2", generationId = "g1", selectedPlaylistId = "p" })));
		var media = new DurableMediaStore(Path.Combine(profile, "corrupt"), session);
		Assert.Equal("WINDOWS_MEDIA_DOWNLOAD_INCOMPLETE", Error(await Call(Bridge(media), "media.stage", Stage)));
		// The resumed B bytes fail the hash check. Only A's 11 bytes stay counted, so the bad file
		// was discarded.
		Assert.Equal("WINDOWS_MEDIA_INTEGRITY_FAILED", Error(await Call(Bridge(media), "media.stage", Stage)));
		Assert.Equal(11, media.Status().UsedBytes);
		var small = new DurableMediaStore(Path.Combine(profile, "small"), session, new DurableMediaStoreOptions(QuotaBytes: 20));
		// A 20-byte quota is below B's 31 bytes and the 42 bytes of both assets, so staging is
		// refused and nothing is kept.
		Assert.Equal("WINDOWS_MEDIA_QUOTA_EXCEEDED", Error(await Call(Bridge(small), "media.stage", Stage)));
		Assert.Equal(0, small.Status().UsedBytes);
	}

	[Fact]
	public async Task A_store_stopped_during_activation_is_settled_when_the_root_opens_again()
	{
		var (a, _, _, _) = await DesiredState();
		string root = Path.Combine(profile, "crash");
		// The fault hook throws at the "activate" step, simulating a stop in the middle of
		// activation.
		var media = new DurableMediaStore(root, session, new DurableMediaStoreOptions(Fault: step => { if (step == "activate") throw new IOException("stopped"); }));
		NativeBridge bridge = Bridge(media);
		// The first stage only gets the cut download for B; its result is ignored.
		await Call(bridge, "media.stage", Stage);
		Result(await Call(bridge, "media.stage", Stage));
		Assert.Equal("WINDOWS_OPERATION_FAILED", Error(await Call(bridge, "media.activate", new { generationId = "g1" })));
		Assert.True(media.Status().ActivationPending);

		// Opening a new store on the same root finishes the interrupted activation: g1 becomes
		// active, nothing stays pending, and A can be served.
		var reopened = new DurableMediaStore(root, session);
		Assert.Equal(("g1", false), (reopened.Status().ActiveGenerationId, reopened.Status().ActivationPending));
		Assert.NotNull(reopened.Open(a));
	}
}
