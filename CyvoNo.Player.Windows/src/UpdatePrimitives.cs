/*
 * Keeps the update sequence journal in "state.json" under a root directory and declares the
 * records for the update policy, a signed envelope and a release description. Read bounds the file
 * size and checks that every sequence lies within range. Save replaces the file through a flushed
 * temporary file. Recover turns an outstanding pending update into a failed one and restores the
 * previous version as active.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
namespace CyvoNo.Player.Windows;
/// <summary>
/// All fields default to 0, which is what Read returns when no state file exists.
/// </summary>
sealed record UpdateState(long HighestSequence = 0, long Active = 0, long Previous = 0, long Pending = 0, long Failed = 0);
sealed class UpdateJournal
{
    public UpdateJournal(string root) => Root = Path.GetFullPath(root);
    internal string Root { get; }
    /// <summary>
    /// Each version lives under "versions/&lt;sequence&gt;". Invariant culture keeps the digits
    /// stable across locales.
    /// </summary>
    internal string VersionPath(long sequence) =>
        Path.Combine(Root, "versions", sequence.ToString(CultureInfo.InvariantCulture));
    internal UpdateState Read()
    {
        string file = Path.Combine(Root, "state.json");
        UpdatePackage.NoLinks(file);
        if (!File.Exists(file)) return new UpdateState();
        // Files over 4096 bytes are rejected before any JSON parsing.
        if (new FileInfo(file).Length > 4096) throw new InvalidDataException("Invalid update journal.");
        using var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var state = JsonSerializer.Deserialize<UpdateState>(s, UpdatePackage.Json)
                    ?? throw new InvalidDataException();
        // Every sequence must lie in 0..HighestSequence. For example, Active=5 with
        // HighestSequence=3 is rejected.
        if (new[] { state.HighestSequence, state.Active, state.Previous, state.Pending, state.Failed }
            .Any(n => n < 0 || n > state.HighestSequence)) throw new InvalidDataException("Invalid update sequence.");
        return state;
    }
    internal void Save(UpdateState state)
    {
        UpdatePackage.NoLinks(Root);
        Directory.CreateDirectory(Root);
        string temp = Path.Combine(Root, "state.new");
        UpdatePackage.NoLinks(temp);
        UpdatePackage.NoLinks(Path.Combine(Root, "state.json"));
        // Writing and flushing to "state.new" before the move means "state.json" is replaced only
        // by a fully written file.
        using (var s = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            s.Write(JsonSerializer.SerializeToUtf8Bytes(state, UpdatePackage.Json));
            s.Flush(true);
        }
        File.Move(temp, Path.Combine(Root, "state.json"), true);
    }
    internal UpdateState Recover()
    {
        var state = Read();
        // A nonzero Pending is treated as failed. For example, Previous=4, Pending=5 becomes
        // Active=4, Failed=5, Pending=0, and the result is saved.
        if (state.Pending != 0)
        {
            state = state with { Active = state.Previous, Failed = state.Pending, Pending = 0 };
            Save(state);
        }
        return state;
    }
}
sealed record UpdatePolicy(
    string FeedUrl,
    string PublicKeyPem,
    string Channel,
    string Runtime,
    long InstalledSequence);
sealed record UpdateEnvelope(string Payload, string Signature);
sealed record UpdateRelease(
    int SchemaVersion,
    long Sequence,
    string Version,
    string Channel,
    string Runtime,
    DateTimeOffset ExpiresAt,
    string PackageUrl,
    long PackageSize,
    string Sha256);
