using Veldenex.Agent;

namespace Veldenex.DeviceAgent;

using System.IO;
using System.Text.Json;
/// <summary>
/// Keeps the command journal as journal.json in the data folder.
/// </summary>
internal sealed class FileJournal : IJournal
{
    private static readonly string JournalPath = Path.Combine(Paths.Data, "journal.json");
    public Journal Read()
    {
        AgentPackage.NoLinks(JournalPath);
        if (!File.Exists(JournalPath)) return new Journal();
        return JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(JournalPath), Protocol.Json) ?? throw new InvalidDataException();
    }
    public void Save(Journal value) => Atomic(JournalPath, JsonSerializer.SerializeToUtf8Bytes(value, Protocol.Json));
    /// <summary>
    /// Writes to a sibling ".new" file, flushes it to disk, then moves it over the target, so a
    /// crash mid-write leaves either the old or the new file and never a truncated one.
    /// </summary>
    public static void Atomic(string path, byte[] bytes)
    {
        var part = path + ".new";
        AgentPackage.NoLinks(part);
        AgentPackage.NoLinks(path);
        using (var stream = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }
        File.Move(part, path, true);
    }
}
