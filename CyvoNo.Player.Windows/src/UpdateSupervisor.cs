using System.Diagnostics;

namespace CyvoNo.Player.Windows;

/// <summary>
/// Runs the active player version and installs signed releases from the update feed: a candidate
/// that exits within its probation is rolled back to the previous version.
/// </summary>
internal sealed class UpdateSupervisor(UpdatePolicy policy, string configurationPath, string instanceName)
{
	readonly UpdateTimings timings = UpdateTimings.Default;
	readonly UpdateJournal journal = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Veldenex", "PlayerData", "updates-" + instanceName));
	readonly string stopName = @"Local\Veldenex.PlayerStop." + instanceName;

	internal async Task RunAsync()
	{
		using var stop = new EventWaitHandle(false, EventResetMode.ManualReset, stopName);
		using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(10) };
		Process player = Start(journal.Recover().Active);
		try
		{
			Task check = Task.Delay(timings.InitialCheck);
			while (true)
			{
				Task exited = player.WaitForExitAsync();
				if (await Task.WhenAny(exited, check) == exited)
				{
					// A player closed on purpose ends the supervisor; one that failed starts again.
					if (player.ExitCode == 0) return;
					player.Dispose();
					await Task.Delay(timings.Stable);
					player = Start(journal.Read().Active);
					continue;
				}
				check = Task.Delay(timings.Poll);
				player = await UpdateAsync(player, client, stop);
			}
		}
		finally { player.Dispose(); }
	}

	async Task<Process> UpdateAsync(Process player, HttpClient client, EventWaitHandle stop)
	{
		UpdateRelease release;
		UpdateState state;
		try
		{
			using var feed = new MemoryStream();
			await DownloadAsync(client, UpdatePackage.Https(policy.FeedUrl), feed, 32 * 1024);
			release = UpdatePackage.Verify(feed.ToArray(), policy, DateTimeOffset.UtcNow);
			state = journal.Read();
			if (release.Sequence <= policy.InstalledSequence || release.Sequence <= state.HighestSequence || release.Sequence == state.Failed) return player;
			string archive = Path.Combine(journal.Root, "package.zip");
			UpdatePackage.NoLinks(archive);
			Directory.CreateDirectory(journal.Root);
			using (var output = new FileStream(archive, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				await DownloadAsync(client, UpdatePackage.Https(release.PackageUrl), output, release.PackageSize);
				output.Flush(true);
			}
			// A folder left by an attempt that stopped before the journal was saved is replaced.
			if (Directory.Exists(journal.VersionPath(release.Sequence))) Directory.Delete(journal.VersionPath(release.Sequence), true);
			try { UpdatePackage.Extract(archive, journal.VersionPath(release.Sequence), release); }
			finally { File.Delete(archive); }
			// The former active version is kept as previous before the candidate starts, so a crash
			// from here on is rolled back by Recover at the next start.
			state = state with { HighestSequence = release.Sequence, Previous = state.Active, Pending = release.Sequence };
			journal.Save(state);
		}
		catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or OperationCanceledException or System.Text.Json.JsonException or FormatException or System.Security.Cryptography.CryptographicException)
		{
			return player;
		}
		stop.Set();
		if (!await Exited(player, timings.Stop)) player.Kill(true);
		await player.WaitForExitAsync();
		player.Dispose();
		stop.Reset();
		Process candidate = Start(release.Sequence);
		if (!await Exited(candidate, timings.Probation))
		{
			journal.Save(state with { Active = release.Sequence, Pending = 0 });
			return candidate;
		}
		candidate.Dispose();
		return Start(journal.Recover().Active);
	}

	static async Task<bool> Exited(Process process, TimeSpan limit)
	{
		await Task.WhenAny(process.WaitForExitAsync(), Task.Delay(limit));
		return process.HasExited;
	}

	static async Task DownloadAsync(HttpClient client, Uri source, Stream destination, long limit)
	{
		using var response = await client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead);
		response.EnsureSuccessStatusCode();
		await using var input = await response.Content.ReadAsStreamAsync();
		var buffer = new byte[65536];
		int read;
		long total = 0;
		// The limit is enforced while reading, not taken from Content-Length.
		while ((read = await input.ReadAsync(buffer)) > 0)
		{
			if ((total += read) > limit) throw new InvalidDataException("Update download too large.");
			await destination.WriteAsync(buffer.AsMemory(0, read));
		}
	}

	/// <summary>
	/// Starts the given version, or this executable while none is active, with the configuration
	/// where it exists and the stop event's name.
	/// </summary>
	Process Start(long version)
	{
		string path = version == 0 ? Environment.ProcessPath! : Path.Combine(journal.VersionPath(version), "CyvoNo.Player.Windows.exe");
		UpdatePackage.NoLinks(path);
		var start = new ProcessStartInfo(path) { UseShellExecute = false };
		// Without the file the child reads the same default path; naming a missing file would fail.
		if (File.Exists(configurationPath))
		{
			start.ArgumentList.Add("--config");
			start.ArgumentList.Add(configurationPath);
		}
		start.Environment["VELDENEX_SUPERVISED_STOP"] = stopName;
		return Process.Start(start) ?? throw new IOException("Player could not start.");
	}
}
