/*
 * Records for device inventory with optional Windows diagnostics, for status reports, and for
 * expiring commands.
 */
namespace Veldenex.Agent;

public sealed record Inventory(
    string Platform,
    string Manufacturer,
    string Model,
    string OsVersion,
    string Architecture,
    string AgentVersion,
    bool ServiceManaged,
    long UptimeSeconds,
    int BootCount,
    long StorageFreeBytes,
    WindowsDiagnostics? Diagnostics = null);

public sealed record WindowsDiagnostics(
    int PlayerProcesses,
    bool? RustDeskRunning,
    bool RestartRequired,
    bool AgentUpdatesConfigured);

public sealed record Report(string Id, string State, string Detail);

/// <summary>
/// Diagnostics default to null, so inventory can be built without them.
/// </summary>
public sealed record Command(string Id, string Type, DateTimeOffset ExpiresAt, AgentArtifact? Artifact = null);

/// <summary>
/// An artifact pairs a manifest URL with its expected SHA-256 value.
/// </summary>
public sealed record AgentArtifact(string Id, string ManifestUrl, string Sha256);
