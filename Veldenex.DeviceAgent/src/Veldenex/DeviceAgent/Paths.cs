using System;
using System.IO;

namespace Veldenex.DeviceAgent;

/// <summary>
/// The agent's data folder, the same one the update helper reads status.json, upgrade-state.json
/// and agent-update-trust.json from.
/// </summary>
internal static class Paths
{
    public static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Veldenex", "DeviceAgent");
    /// <summary>
    /// The Secrets JSON, protected with DPAPI for the local machine.
    /// </summary>
    public static readonly string Secret = Path.Combine(Data, "agent-secret.bin");
}
