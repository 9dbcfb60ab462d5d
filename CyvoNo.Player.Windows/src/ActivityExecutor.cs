using System.Diagnostics;

namespace CyvoNo.Player.Windows;

/// <summary>
/// Runs the activities the configuration defines, and only executables under its allowed roots.
/// </summary>
internal sealed class ActivityExecutor(PlayerConfiguration configuration)
{
	/// <summary>
	/// Walks from the path up to the root and refuses any part that exists and is a link or
	/// junction; parts that do not exist yet are skipped.
	/// </summary>
	internal static void RejectReparsePoints(string path)
	{
		for (string? current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
			if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
				throw new InvalidOperationException("Player paths cannot use reparse points.");
	}
	/// <summary>
	/// Returns the activity's exit code; past its timeout the whole process tree is killed.
	/// </summary>
	internal async Task<int> RunAsync(string activityId, CancellationToken cancellationToken)
	{
		ActivityDefinition activity = configuration.Activities.FirstOrDefault(value => value.Id == activityId) ?? throw new NativePlayerException("WINDOWS_ACTIVITY_UNKNOWN");
		ExecutableDefinition executable = configuration.Executables.First(value => value.Id == activity.ExecutableId);
		string path = Path.GetFullPath(executable.Path);
		// The separator is added to each root, so a sibling folder that merely begins with the
		// root's name does not pass.
		if (!configuration.AllowedExecutableRoots.Any(root => path.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
			throw new NativePlayerException("WINDOWS_ACTIVITY_REJECTED");
		try { RejectReparsePoints(path); }
		catch (InvalidOperationException) { throw new NativePlayerException("WINDOWS_ACTIVITY_REJECTED"); }
		var start = new ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = true };
		foreach (string argument in activity.Arguments) start.ArgumentList.Add(argument);
		if (!string.IsNullOrEmpty(executable.WorkingDirectory)) start.WorkingDirectory = executable.WorkingDirectory;
		using Process process = Process.Start(start) ?? throw new NativePlayerException("WINDOWS_ACTIVITY_FAILED");
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeout.CancelAfter(TimeSpan.FromSeconds(activity.TimeoutSeconds));
		try { await process.WaitForExitAsync(timeout.Token); }
		catch (OperationCanceledException)
		{
			process.Kill(true);
			throw new NativePlayerException("WINDOWS_ACTIVITY_TIMEOUT");
		}
		return process.ExitCode;
	}
}
