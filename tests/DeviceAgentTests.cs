/*
 * Drives CommandEngine.Tick against a fake management server and a FileJournal, checking which
 * reports each poll carries and what stays in the journal. Server hands out one queued command per
 * poll, records every report batch it receives and acknowledges all of them in its reply. Engine
 * builds a fresh CommandEngine over the same journal and server, so a second engine sees the first
 * one's saved state, as after a restart. The constructor creates Paths.Data and Dispose deletes
 * it, so journal and upgrade-state files don't carry over between tests.
 */
using System.Text.Json;
using Veldenex.Agent;
using Veldenex.DeviceAgent;
using Xunit;

namespace Veldenex.Tests;

/// <summary>The agent's jobs through CommandEngine as Worker joins it, with the journal in Paths.Data.</summary>
public sealed class DeviceAgentTests : IDisposable
{
	/// <summary>
	/// The engine is built with this id, and the server replies with it unless a test changes
	/// DeviceId.
	/// </summary>
	const string Device = "device-1";
	readonly FileJournal journal = new();
	readonly Server server = new();
	/// <summary>
	/// Counts calls to the reboot callback that Engine hands to each CommandEngine.
	/// </summary>
	int reboots;

	public DeviceAgentTests() => Directory.CreateDirectory(Paths.Data);
	public void Dispose() => Directory.Delete(Paths.Data, true);

	/// <summary>Answers as the management server: one queued command a poll, acknowledging what it is sent.</summary>
	sealed class Server : IManagementTransport
	{
		/// <summary>
		/// When the queue is empty, Poll replies with a null command.
		/// </summary>
		internal readonly Queue<Command?> Commands = new();
		/// <summary>
		/// One entry per poll in call order, so Sent[n] holds the reports of the (n+1)th poll.
		/// </summary>
		internal readonly List<Report[]> Sent = new();
		internal string DeviceId = Device;
		public Task<Reply> Poll(Inventory inventory, IReadOnlyList<Report> reports, CancellationToken token)
		{
			Sent.Add(reports.ToArray());
			// Every report sent comes back in the reply as acknowledged, which is what lets the
			// engine drop it from the journal.
			return Task.FromResult(new Reply(DeviceId, reports.ToList(), Commands.Count > 0 ? Commands.Dequeue() : null));
		}
	}

	/// <summary>
	/// Only the boot count varies between calls; the reboot test compares 1 against 2.
	/// </summary>
	static Inventory Inventory(int bootCount) => new("windows", "m", "n", "10", "x64", "0.2.0-windows", true, 1, bootCount, 1);
	/// <summary>
	/// The expiry is 100 seconds ahead of the real clock, so a command is still valid when the tick
	/// runs.
	/// </summary>
	static Command Command(string type, string? id = null) => new(id ?? Guid.NewGuid().ToString("D"), type, DateTimeOffset.UtcNow.AddSeconds(100));
	CommandEngine Engine(IManagedOperations? operations = null) => new(journal, server, Device, () => reboots++, () => DateTimeOffset.UtcNow, operations);

	[Fact]
	public async Task Sync_status_is_reported_with_the_next_poll_and_dropped_once_acknowledged()
	{
		// The first tick runs the command and keeps its report in the journal; the second tick
		// sends that report in Sent[1], and the acknowledgement empties the journal.
		Command command = Command("sync_status");
		server.Commands.Enqueue(command);
		CommandEngine engine = Engine();
		await engine.Tick(Inventory(1), default);
		Assert.Equal(new Report(command.Id, "succeeded", "status_reported"), Assert.Single(journal.Read().Reports));
		await engine.Tick(Inventory(1), default);
		Assert.Equal(command.Id, Assert.Single(server.Sent[1]).Id);
		Assert.Empty(journal.Read().Reports);
	}

	[Fact]
	public async Task A_reply_for_another_device_throws_and_a_repeated_command_id_runs_once()
	{
		Command command = Command("sync_status");
		// Three copies share one id. The rejected first poll still dequeues a copy, because Poll
		// dequeues before the reply is checked.
		for (int i = 0; i < 3; i++) server.Commands.Enqueue(command);
		server.DeviceId = "";
		CommandEngine engine = Engine();
		await Assert.ThrowsAsync<InvalidDataException>(() => engine.Tick(Inventory(1), default));
		server.DeviceId = Device;
		// The second copy runs here. On the next tick its report goes out alone in Sent[2] and the
		// third copy arrives. The journal stays empty afterwards, so the repeated id produced no
		// new report.
		await engine.Tick(Inventory(1), default);
		await engine.Tick(Inventory(1), default);
		Assert.Single(server.Sent[2]);
		Assert.Empty(journal.Read().Reports);
	}

	[Theory]
	[InlineData(2, "succeeded", "boot_observed")]
	[InlineData(1, "failed", "execution_failed")]
	public async Task A_reboot_is_acknowledged_then_settled_by_the_boot_count(int bootCount, string state, string detail)
	{
		Command command = Command("reboot");
		server.Commands.Enqueue(command);
		// A single tick polls at least twice: the reboot callback fires once, and the accepted
		// report reaches the server in the second poll.
		await Engine().Tick(Inventory(1), default);
		Assert.Equal(1, reboots);
		Assert.Equal(new Report(command.Id, "accepted", "reboot_requested"), Assert.Single(server.Sent[1]));

		// A new engine with boot count 2 settles the reboot as succeeded. With an unchanged count
		// of 1 it settles it as failed, and in both cases the pending entry is cleared.
		await Engine().Tick(Inventory(bootCount), default);
		Assert.Equal(new Report(command.Id, state, detail), Assert.Single(server.Sent[2]));
		Assert.Null(journal.Read().Pending);
	}

	[Theory]
	[InlineData(true, false, null, null)]
	[InlineData(false, false, "succeeded", "agent_updated")]
	[InlineData(false, true, "failed", "execution_failed")]
	public async Task An_interrupted_agent_update_is_settled_from_the_upgrade_state(bool pending, bool otherCommand, string? state, string? detail)
	{
		string id = Guid.NewGuid().ToString("D");
		// The journal starts with an unfinished agent_update. The upgrade-state file decides the
		// outcome: while pending, nothing is sent and the operation is kept; once settled with the
		// same command id it succeeds; with another id it fails.
		journal.Save(new Journal { Operation = new PendingOperation(id, "agent_update") });
		File.WriteAllBytes(Path.Combine(Paths.Data, "upgrade-state.json"), JsonSerializer.SerializeToUtf8Bytes(new { commandId = otherCommand ? Guid.NewGuid().ToString("D") : id, pending, outcome = "activated" }));
		await Engine(new WindowsOperations()).Tick(Inventory(1), default);
		Report[] sent = server.Sent[0];
		if (state is null) { Assert.Empty(sent); Assert.NotNull(journal.Read().Operation); }
		else { Assert.Equal(new Report(id, state, detail!), Assert.Single(sent)); Assert.Null(journal.Read().Operation); }
	}

	[Fact]
	public async Task An_agent_update_off_the_trusted_install_path_is_refused_before_any_download()
	{
		// The trust file is written with AgentPackage.Json options so WindowsOperations can read
		// it.
		File.WriteAllBytes(Path.Combine(Paths.Data, "agent-update-trust.json"), JsonSerializer.SerializeToUtf8Bytes(new AgentTrust("key", "https://cloud.vendor.example/", "win-x64"), AgentPackage.Json));
		Command command = Command("agent_update") with { Artifact = new("a", "https://cloud.vendor.example/downloads/release.json", new string('0', 64)) };
		await Assert.ThrowsAsync<InvalidDataException>(() => new WindowsOperations().Execute(command, default));
		// The missing update folder under Paths.Data shows that the refusal came before any
		// download was started.
		Assert.False(Directory.Exists(Path.Combine(Paths.Data, "update")));
	}
}
