/*
 * Checks player configuration setup and loading, the browser asset bundle, update release
 * verification and extraction, and update journal recovery, each in its own temporary folder that
 * Dispose deletes. The bundle and update tests create hashes and signatures with Signing, so the
 * files on disk must match their recorded SHA-256 values.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyvoNo.Player.Windows;
using Xunit;

namespace Veldenex.Tests;

public sealed class PlayerTests : IDisposable
{
	readonly string folder = Signing.Folder();
	public void Dispose() => Directory.Delete(folder, true);

	[Fact]
	public void Setup_writes_a_new_configuration_preserves_an_existing_one_and_refuses_unknown_values()
	{
		string path = Path.Combine(folder, "player-config.json");
		// Setup with kiosk mode and the test origin writes a new file with kiosk and fullscreen
		// both on.
		PlayerConfiguration.ApplySetup(path, "kiosk", "test");
		PlayerConfiguration loaded = PlayerConfiguration.Load(path);
		Assert.Equal(("https://test-cloud.example", true, true), (loaded.ServerOrigin, loaded.Kiosk, loaded.Fullscreen));

		byte[] before = File.ReadAllBytes(path);
		// With an existing file, "preserve" leaves it byte for byte unchanged.
		PlayerConfiguration.ApplySetup(path, "preserve", "cloud");
		Assert.Equal(before, File.ReadAllBytes(path));

		string other = Path.Combine(folder, "other.json");
		Assert.Throws<InvalidOperationException>(() => PlayerConfiguration.ApplySetup(other, "tiny", "cloud"));
		Assert.Throws<InvalidOperationException>(() => PlayerConfiguration.ApplySetup(other, "window", "elsewhere"));
		// An unknown mode or origin throws before any file is written.
		Assert.Empty(Directory.GetFiles(folder, "other*"));
	}

	[Fact]
	public void Load_reads_a_missing_kiosk_as_kiosk_and_refuses_an_activity_without_its_executable()
	{
		string path = Path.Combine(folder, "player-config.json");
		File.WriteAllText(path, """{"serverOrigin":"https://cloud.example/","allowedExecutableRoots":[],"executables":[],"activities":[]}""");
		// The JSON omits kiosk, and the loaded configuration still has kiosk on.
		Assert.True(PlayerConfiguration.Load(path).Kiosk);
		File.WriteAllText(path, """{"serverOrigin":"https://cloud.example","kiosk":false,"allowedExecutableRoots":[],"executables":[],"activities":[{"id":"a","executableId":"none","arguments":[]}]}""");
		// The activity names executable "none", which isn't listed, so Load throws.
		Assert.Throws<InvalidOperationException>(() => PlayerConfiguration.Load(path));
	}

	[Fact]
	public void The_bundle_serves_its_listed_files_under_the_origin_only()
	{
		byte[] page = "<html></html>"u8.ToArray(), script = "run();"u8.ToArray();
		File.WriteAllBytes(Path.Combine(folder, "player.html"), page);
		File.WriteAllBytes(Path.Combine(folder, "app.js"), script);
		// The index lists each file's URL path, its file on disk and its SHA-256, with
		// /player.html as the entry path.
		File.WriteAllText(Path.Combine(folder, "index.json"), JsonSerializer.Serialize(new
		{
			formatVersion = 1, owner = "veldenex-windows-player-browser-assets-v1", entryPath = "/player.html",
			files = new[] { new { urlPath = "/player.html", relativePath = "player.html", sha256 = Signing.Hash(page) }, new { urlPath = "/assets/app.js", relativePath = "app.js", sha256 = Signing.Hash(script) } },
		}));
		var store = new BundleAssetStore(folder, new Uri("https://cloud.example/"));

		// A request for /player is answered with the entry page.
		Assert.True(store.TryResolve(new Uri("https://cloud.example/player"), "GET", out var entry));
		Assert.Equal((200, "text/html; charset=utf-8"), (entry!.StatusCode, entry.ContentType));
		Assert.Equal(page, entry.Content);
		Assert.True(store.TryResolve(new Uri("https://cloud.example/assets/app.js"), "HEAD", out var head));
		Assert.Empty(head!.Content);
		// HEAD returns no body but still reports the 6-byte length of "run();".
		Assert.Contains("Content-Length: 6\r\n", head.Headers);
		Assert.False(store.TryResolve(new Uri("https://cdn.example/assets/app.js"), "GET", out _));
		// Another host, a query string or an unlisted path all fail to resolve.
		Assert.False(store.TryResolve(new Uri("https://cloud.example/assets/app.js?v=2"), "GET", out _));
		Assert.False(store.TryResolve(new Uri("https://cloud.example/assets/other.js"), "GET", out _));

		File.WriteAllText(Path.Combine(folder, "app.js"), "changed();");
		// Changing a listed file after the index was written makes the constructor throw, so
		// hashes are checked when the store is built.
		Assert.Throws<InvalidOperationException>(() => new BundleAssetStore(folder, new Uri("https://cloud.example/")));
	}

	[Fact]
	public void The_bundle_the_build_copies_beside_the_player_serves_its_page()
	{
		// Reads the browser-assets folder that the build places in the test output directory.
		var store = new BundleAssetStore(Path.Combine(AppContext.BaseDirectory, "browser-assets"), new Uri("https://cloud.example/"));
		Assert.True(store.TryResolve(new Uri("https://cloud.example/player"), "GET", out var page));
		Assert.Equal((200, "text/html; charset=utf-8"), (page!.StatusCode, page.ContentType));
	}

	[Fact]
	public void An_update_release_is_verified_and_extracted_to_its_runtime_app_files_only()
	{
		using RSA key = RSA.Create(3072), other = RSA.Create(3072);
		var policy = new UpdatePolicy("https://updates.example/feed.json", key.ExportSubjectPublicKeyInfoPem(), "stable", "win-x64", 2);
		// Two entries sit under the package's app/ folder; readme.txt sits outside it.
		string archive = Signing.Zip(Path.Combine(folder, "package.zip"),
			("Veldenex-Player-win-x64/app/CyvoNo.Player.Windows.exe", [1]), ("Veldenex-Player-win-x64/app/browser-assets/index.json", [2]), ("Veldenex-Player-win-x64/readme.txt", [3]));
		byte[] package = File.ReadAllBytes(archive);
		var release = new UpdateRelease(1, 3, "2.0.0", "stable", "win-x64", DateTimeOffset.UtcNow.AddDays(1), "https://updates.example/p.zip", package.Length, Signing.Hash(package));

		// A release signed with the policy key on the stable channel passes, and Verify returns
		// its sequence, 3.
		Assert.Equal(3, UpdatePackage.Verify(Signing.Envelope(key, release, UpdatePackage.Json), policy, DateTimeOffset.UtcNow).Sequence);
		Assert.Throws<InvalidDataException>(() => UpdatePackage.Verify(Signing.Envelope(key, release with { Channel = "beta" }, UpdatePackage.Json), policy, DateTimeOffset.UtcNow));
		Assert.Throws<InvalidDataException>(() => UpdatePackage.Verify(Signing.Envelope(other, release, UpdatePackage.Json), policy, DateTimeOffset.UtcNow));

		string target = Path.Combine(folder, "v3");
		UpdatePackage.Extract(archive, target, release);
		// Only entries under app/ are extracted, with that prefix removed, so readme.txt is left
		// out.
		Assert.Equal(["CyvoNo.Player.Windows.exe", Path.Combine("browser-assets", "index.json")], Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(file => Path.GetRelativePath(target, file)).Order(StringComparer.Ordinal).ToArray());

		string unsafeArchive = Signing.Zip(Path.Combine(folder, "unsafe.zip"), ("Veldenex-Player-win-x64/app/../../evil.exe", [1]));
		byte[] unsafePackage = File.ReadAllBytes(unsafeArchive);
		// Size and hash match this archive, so its entry name, which climbs out of app/ with "..",
		// is the only thing set apart from the valid package.
		Assert.Throws<InvalidDataException>(() => UpdatePackage.Extract(unsafeArchive, Path.Combine(folder, "v4"), release with { PackageSize = unsafePackage.Length, Sha256 = Signing.Hash(unsafePackage) }));
		// The failed extract leaves no target folder behind.
		Assert.False(Directory.Exists(Path.Combine(folder, "v4")));
	}

	[Fact]
	public void The_update_journal_rolls_a_pending_update_back()
	{
		var journal = new UpdateJournal(folder);
		journal.Save(new UpdateState(HighestSequence: 4, Active: 3, Previous: 3, Pending: 4));
		// Recover clears Pending to 0 and sets the fifth positional field to 4; Read returns the
		// same value, so the recovered state was saved.
		Assert.Equal(new UpdateState(4, 3, 3, 0, 4), journal.Recover());
		Assert.Equal(new UpdateState(4, 3, 3, 0, 4), journal.Read());
	}
}
