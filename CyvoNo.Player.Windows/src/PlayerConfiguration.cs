/*
 * Loads and checks the player's JSON configuration and rewrites its display flags during setup.
 * Load returns the defaults when no file exists. Otherwise it binds the file strictly to the
 * records, validates the server origin and the executable and activity tables, and trims the
 * origin to scheme and authority. ApplySetup checks its arguments and refuses paths through
 * reparse points. It then loads the current file so a bad one throws before anything is written,
 * writes the new kiosk and fullscreen flags to a temporary file, loads that file again, and moves
 * or swaps it into place.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace CyvoNo.Player.Windows;

internal sealed record ExecutableDefinition(string Id, string Path, string WorkingDirectory = "");
internal sealed record ActivityDefinition(string Id, string ExecutableId, string[] Arguments, int TimeoutSeconds = 30);
internal sealed record PlayerConfiguration(
	string ServerOrigin,
	bool Kiosk,
	string[] AllowedExecutableRoots,
	ExecutableDefinition[] Executables,
	ActivityDefinition[] Activities,
	bool Fullscreen = false)
{
	internal static readonly PlayerConfiguration Default = new("https://cloud.example", true, [], [], [], false);
	/// <summary>
	/// Allows 1 to 128 characters: a letter or digit, then letters, digits, '.', '_', ':' or '-'.
	/// </summary>
	static readonly Regex Identifier = new("^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$", RegexOptions.CultureInvariant);
	internal static void ApplySetup(string path, string mode, string server)
	{
		if (mode is not ("preserve" or "window" or "fullscreen" or "kiosk")) throw new InvalidOperationException("Unknown display mode.");
		if (server is not ("cloud" or "test")) throw new InvalidOperationException("Unknown setup server.");
		string fullPath = Path.GetFullPath(path);
		// Walks from the target up through every ancestor to the root; any existing entry that is
		// a reparse point stops setup.
		for (string? current = fullPath; current is not null; current = Path.GetDirectoryName(current))
			if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
				throw new InvalidOperationException("Setup configuration cannot use reparse points.");
		bool existed = File.Exists(fullPath);
		_ = Load(fullPath);
		// "preserve" leaves an existing file untouched; with no file it falls through and writes
		// fullscreen without kiosk.
		if (existed && mode == "preserve") return;
		JsonObject payload = existed
			? JsonNode.Parse(File.ReadAllText(fullPath))!.AsObject()
			: JsonSerializer.SerializeToNode(Default with { ServerOrigin = server == "test" ? "https://test-cloud.example" : Default.ServerOrigin })!.AsObject();
		// Load matches names case-insensitively, so every spelling such as "Kiosk" is removed
		// first to leave only the lowercase keys set below.
		foreach (string key in payload.Select(pair => pair.Key).Where(key => key.Equals("kiosk", StringComparison.OrdinalIgnoreCase) || key.Equals("fullscreen", StringComparison.OrdinalIgnoreCase)).ToArray()) payload.Remove(key);
		payload["kiosk"] = mode == "kiosk";
		payload["fullscreen"] = mode is "fullscreen" or "kiosk" or "preserve";
		Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
		// The temporary file sits beside the target with a unique suffix, and CreateNew fails
		// rather than overwrite an existing file.
		string temporary = fullPath + ".setup-" + Guid.NewGuid().ToString("N");
		try
		{
			using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{ JsonSerializer.Serialize(stream, payload, new JsonSerializerOptions { WriteIndented = true }); stream.Flush(true); }
			_ = Load(temporary);
			// File.Replace keeps the previous configuration under a uniquely named backup; the
			// finally block removes the temporary file if either step fails.
			if (existed) File.Replace(temporary, fullPath, fullPath + ".before-setup-" + Guid.NewGuid().ToString("N"));
			else File.Move(temporary, fullPath);
		}
		finally { if (File.Exists(temporary)) File.Delete(temporary); }
	}
	internal static PlayerConfiguration Load(string path)
	{
		if (!File.Exists(path)) return Default;
		// Files over 1 MiB (1,048,576 bytes) are rejected before being read.
		if (new FileInfo(path).Length > 1_048_576) throw new InvalidOperationException("Player configuration is too large.");
		string raw = File.ReadAllText(path);
		using JsonDocument document = JsonDocument.Parse(raw);
		PlayerConfiguration config = JsonSerializer.Deserialize<PlayerConfiguration>(raw, new JsonSerializerOptions
		{
			PropertyNameCaseInsensitive = true,
			UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
		}) ?? throw new InvalidOperationException("Player configuration is invalid.");
		Uri origin = HostSecurityPolicy.ValidateOrigin(config.ServerOrigin);
		// Kiosk has no default in the record, so a missing property would bind as false; an absent
		// key is forced to kiosk mode instead.
		if (document.RootElement.ValueKind == JsonValueKind.Object && !document.RootElement.EnumerateObject().Any(property => property.Name.Equals(nameof(Kiosk), StringComparison.OrdinalIgnoreCase)))
			config = config with { Kiosk = true };
		// Array caps: 32 roots, 128 executables and 128 activities, at most 64 arguments of up to
		// 8192 characters each, and a timeout of 1 to 300 seconds. Ids must be unique, and each
		// activity must name an existing executable id.
		if (config.AllowedExecutableRoots is null || config.Executables is null || config.Activities is null
				|| config.AllowedExecutableRoots.Length > 32 || config.Executables.Length > 128 || config.Activities.Length > 128
				|| config.AllowedExecutableRoots.Any(string.IsNullOrWhiteSpace)
				|| config.Executables.Any(value => value is null || !Identifier.IsMatch(value.Id ?? "") || string.IsNullOrWhiteSpace(value.Path))
				|| config.Activities.Any(value => value is null || !Identifier.IsMatch(value.Id ?? "") || !Identifier.IsMatch(value.ExecutableId ?? "") || value.Arguments is null || value.Arguments.Length > 64 || value.Arguments.Any(argument => argument is null || argument.Length > 8192) || value.TimeoutSeconds is < 1 or > 300)
				|| config.Executables.Select(value => value.Id).Distinct(StringComparer.Ordinal).Count() != config.Executables.Length
				|| config.Activities.Select(value => value.Id).Distinct(StringComparer.Ordinal).Count() != config.Activities.Length
				|| config.Activities.Any(value => !config.Executables.Any(executable => executable.Id == value.ExecutableId)))
			throw new InvalidOperationException("Player activity configuration is invalid.");
		return config with { ServerOrigin = origin.GetLeftPart(UriPartial.Authority) };
	}
}
