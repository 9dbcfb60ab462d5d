/*
 * Exercises the agent package checks with fresh RSA keys, zipped byte arrays and in-memory release
 * records. Release builds a sequence-7 record whose file list matches the Agent and Updater bytes
 * unless other files are given, and Trust pins a public key, a server and a runtime. Each test
 * shows one passing case, then single changes that must throw InvalidDataException.
 */
using System.Security.Cryptography;
using Veldenex.Agent;
using Xunit;

namespace Veldenex.Tests;

public class AgentPackageTests
{
	static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
	static readonly byte[] Agent = [1, 2, 3], Updater = [4, 5];

	/// <summary>
	/// The package size and hash come from the bytes given, so Release(package) matches the archive
	/// read back from disk.
	/// </summary>
	static AgentRelease Release(byte[] package, string url = "https://cloud.vendor.example/install/windows-agent/7.zip", params AgentFile[] files) =>
		new(1, "veldenex-windows-agent", "win-x64", 7, "1.2.3", Now.AddDays(1), url, package.Length, Signing.Hash(package),
			files.Length > 0 ? files : [new("Veldenex.DeviceAgent.exe", Agent.Length, Signing.Hash(Agent)), new("Veldenex.Agent.Updater.exe", Updater.Length, Signing.Hash(Updater))]);

	static AgentTrust Trust(RSA key) => new(key.ExportSubjectPublicKeyInfoPem(), "https://cloud.vendor.example/", "win-x64");

	[Fact]
	public void Verify_accepts_a_signed_release_and_refuses_every_other()
	{
		using RSA key = RSA.Create(3072), other = RSA.Create(3072), small = RSA.Create(2048);
		AgentRelease release = Release([9]);
		Assert.Equal(7, AgentPackage.Verify(Signing.Envelope(key, release, AgentPackage.Json), Trust(key), Now, 6).Sequence);

		Assert.Throws<InvalidDataException>(() => AgentPackage.Verify(Signing.Envelope(other, release, AgentPackage.Json), Trust(key), Now, 6));
		// A correct signature under a 2048-bit key is refused even with a matching trust, so key
		// size is checked as well as the signature.
		Assert.Throws<InvalidDataException>(() => AgentPackage.Verify(Signing.Envelope(small, release, AgentPackage.Json), Trust(small), Now, 6));
		// With the installed sequence at 7, the same release is no longer newer and is refused.
		Assert.Throws<InvalidDataException>(() => AgentPackage.Verify(Signing.Envelope(key, release, AgentPackage.Json), Trust(key), Now, 7));
		// Only the package URL changes here, to a host other than the trusted server.
		Assert.Throws<InvalidDataException>(() => AgentPackage.Verify(Signing.Envelope(key, Release([9], "https://cloud.partner.example/install/windows-agent/7.zip"), AgentPackage.Json), Trust(key), Now, 6));
		// The file list leaves out the updater, so only one file is listed.
		Assert.Throws<InvalidDataException>(() => AgentPackage.Verify(Signing.Envelope(key, Release([9], files: new AgentFile("Veldenex.DeviceAgent.exe", 3, Signing.Hash(Agent))), AgentPackage.Json), Trust(key), Now, 6));
	}

	[Fact]
	public void Extract_writes_the_listed_files_and_refuses_a_package_that_differs()
	{
		string folder = Signing.Folder();
		try
		{
			string archive = Signing.Zip(Path.Combine(folder, "package.zip"), ("Veldenex.DeviceAgent.exe", Agent), ("Veldenex.Agent.Updater.exe", Updater));
			byte[] package = File.ReadAllBytes(archive);
			AgentPackage.Extract(archive, Path.Combine(folder, "ok"), Release(package));
			Assert.Equal(Updater, File.ReadAllBytes(Path.Combine(folder, "ok", "Veldenex.Agent.Updater.exe")));

			// Only the archive hash is wrong, so the refusal comes from the package digest and not
			// from the files.
			Assert.Throws<InvalidDataException>(() => AgentPackage.Extract(archive, Path.Combine(folder, "hash"), Release(package) with { Sha256 = Signing.Hash([0]) }));
			AgentRelease unlisted = Release(package, files: [new("Veldenex.DeviceAgent.exe", Agent.Length, Signing.Hash(Agent)), new("Other.exe", Updater.Length, Signing.Hash(Updater))]);
			Assert.Throws<InvalidDataException>(() => AgentPackage.Extract(archive, Path.Combine(folder, "unlisted"), unlisted));
			// A refused extraction leaves no target folder behind.
			Assert.False(Directory.Exists(Path.Combine(folder, "unlisted")));
		}
		finally { Directory.Delete(folder, true); }
	}

	[Fact]
	public void Server_accepts_an_approved_https_host_only()
	{
		Assert.Equal("cloud.vendor.example", Protocol.Server("https://cloud.vendor.example/").Host);
		// Plain http, another host, a non-default port and a path are each refused.
		foreach (string value in new[] { "http://cloud.vendor.example/", "https://evil.example/", "https://cloud.vendor.example:8443/", "https://cloud.vendor.example/path" })
			Assert.Throws<InvalidDataException>(() => Protocol.Server(value));
	}

	[Fact]
	public void Validate_refuses_expired_distant_malformed_and_unknown_commands()
	{
		string id = Guid.NewGuid().ToString("D");
		Protocol.Validate(new Command(id, "agent_update", Now.AddSeconds(60)), Now);
		// An expiry equal to now is refused, and so is one 131 seconds ahead, while 60 seconds
		// ahead passes; an id that is not a GUID and an unknown type also fail.
		foreach (Command command in new Command[] { new(id, "reboot", Now), new(id, "reboot", Now.AddSeconds(131)), new("not-a-guid", "reboot", Now.AddSeconds(60)), new(id, "format_disk", Now.AddSeconds(60)) })
			Assert.Throws<InvalidDataException>(() => Protocol.Validate(command, Now));
	}
}
