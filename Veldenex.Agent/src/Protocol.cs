/*
 * Records for pending operations, the trust settings, and the release manifest with its files,
 * which AgentPackage deserializes and validates against AgentTrust.
 */
using System.Text.Json;

namespace Veldenex.Agent;

public sealed record PendingOperation(string Id, string Type);

public sealed record AgentTrust(string PublicKeyPem, string Origin, string Runtime);

public sealed record AgentRelease(int SchemaVersion, string Target, string Runtime, long Sequence, string Version, DateTimeOffset ExpiresAt, string PackageUrl, long PackageSize, string Sha256, AgentFile[] Files);

public sealed record AgentFile(string Name, long Size, string Sha256);
