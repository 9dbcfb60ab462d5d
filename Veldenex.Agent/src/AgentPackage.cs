/*
 * Checks a signed agent release manifest and then unpacks the matching zip into a new directory.
 * Verify parses the envelope, checks the RSA-PSS SHA-256 signature against the trusted key, and
 * checks every release field. Extract takes the release Verify returned and relies on it having
 * been checked first, since its name lookups assume unique names. Extract checks the whole archive
 * and every entry before it writes any file.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Veldenex.Agent;

public static class AgentPackage
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names, and Disallow makes any unknown JSON
    /// property fail. This applies to both the envelope and the release.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// A 256 MiB cap, used for the package size and for each file's size.
    /// </summary>
    public const long MaxBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Walks from the full path up to the root and rejects any existing component that is a reparse
    /// point. Missing components are skipped, so a target that does not exist yet still passes. The
    /// loop ends when GetDirectoryName returns null at the root.
    /// </summary>
    public static void NoLinks(string path)
    {
        string current = Path.GetFullPath(path);
        while (current is not null)
        {
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked path"); }
            catch (FileNotFoundException) {} catch (DirectoryNotFoundException) {}
            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// highest is the last accepted sequence, so a release must be strictly newer. Any failed check
    /// throws InvalidDataException.
    /// </summary>
    public static AgentRelease Verify(byte[] envelope, AgentTrust trust, DateTimeOffset now, long highest)
    {
        if (envelope.Length > 128 * 1024) throw new InvalidDataException("Manifest too large");
        Envelope signed = JsonSerializer.Deserialize<Envelope>(envelope, Json) ?? throw new InvalidDataException();
        byte[] payload = Convert.FromBase64String(signed.Payload);
        using RSA key = RSA.Create(); key.ImportFromPem(trust.PublicKeyPem.AsSpan());
        if (key.KeySize < 3072 || !key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new InvalidDataException("Signature rejected");
        // The release is parsed from the same bytes whose signature was checked.
        AgentRelease release = JsonSerializer.Deserialize<AgentRelease>(payload, Json) ?? throw new InvalidDataException();
        Uri server = Protocol.Server(trust.Origin);
        // The package URL must match the server's scheme, host and port. It must have no user
        // info, query or fragment.
        if (!Uri.TryCreate(release.PackageUrl, UriKind.Absolute, out Uri? uri) || uri.GetLeftPart(UriPartial.Authority) != server.GetLeftPart(UriPartial.Authority) || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" || !uri.AbsolutePath.StartsWith("/install/windows-agent/", StringComparison.Ordinal) || !uri.AbsolutePath.EndsWith(".zip", StringComparison.Ordinal)) throw new InvalidDataException("Package origin rejected");
        // The expiry must be in the future and at most 31 days ahead, so now plus 40 days is
        // rejected.
        if (release.SchemaVersion != 1 || release.Target != "veldenex-windows-agent" || release.Runtime != trust.Runtime || release.Runtime is not ("win-x64" or "win-arm64") || release.Sequence <= highest || release.ExpiresAt <= now || release.ExpiresAt > now.AddDays(31) || release.PackageSize is < 1 or > MaxBytes || !Digest(release.Sha256) || !Regex.IsMatch(release.Version ?? "", "^[0-9][A-Za-z0-9.+-]{0,63}$") || release.Files is null || release.Files.Length is < 1 or > 300) throw new InvalidDataException("Package metadata rejected");
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase); long expanded = 0;
        foreach (AgentFile file in release.Files)
        {
            // Names are flat, with no separators and no trailing dot. They also cannot be device
            // names such as CON or com1.txt. Uniqueness is case-insensitive.
            if (file is null || file.Name is null || !Regex.IsMatch(file.Name, "^[A-Za-z0-9][A-Za-z0-9_.-]{0,150}$") || file.Name.EndsWith('.') || Regex.IsMatch(file.Name, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\.)", RegexOptions.IgnoreCase) || !names.Add(file.Name) || file.Size is < 0 or > MaxBytes || !Digest(file.Sha256)) throw new InvalidDataException("Package file rejected");
            // checked throws OverflowException instead of wrapping. Totals above 1 GiB are
            // rejected.
            expanded = checked(expanded + file.Size); if (expanded > 1L << 30) throw new InvalidDataException("Expanded package too large");
        }
        if (!names.Contains("Veldenex.DeviceAgent.exe") || !names.Contains("Veldenex.Agent.Updater.exe")) throw new InvalidDataException("Agent or recovery helper missing");
        return release;
    }

    public static void Extract(string archive, string target, AgentRelease release)
    {
        NoLinks(archive); NoLinks(target);
        // The package length and its lowercase hex SHA-256 must both equal the signed values.
        using (FileStream package = File.OpenRead(archive)) if (package.Length != release.PackageSize || Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant() != release.Sha256) throw new InvalidDataException("Package hash mismatch");
        if (Directory.Exists(target)) throw new IOException("Destination exists");
        using ZipArchive zip = ZipFile.OpenRead(archive);
        if (zip.Entries.Count != release.Files.Length) throw new InvalidDataException("File count mismatch");
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            // Matching is ordinal, so a name differing only in case counts as unexpected. The mode
            // bits reject Unix symlinks, and 0x400 rejects entries marked as reparse points.
            AgentFile? expected = release.Files.SingleOrDefault(f => f.Name == entry.FullName);
            if (expected is null || !seen.Add(entry.FullName) || entry.Length != expected.Size || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Unexpected archive entry");
        }
        Directory.CreateDirectory(target);
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            AgentFile expected = release.Files.Single(f => f.Name == entry.FullName);
            using Stream source = entry.Open(); using FileStream destination = new(Path.Combine(target, entry.FullName), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            byte[] buffer = new byte[64 * 1024]; int read;
            // The size limit is enforced while copying, so an entry whose stream outgrows its
            // declared length stops early.
            while ((read = source.Read(buffer)) > 0) { if (destination.Length + read > expected.Size) throw new InvalidDataException("File too large"); destination.Write(buffer, 0, read); }
            // The file is flushed to disk and rewound, then hashed as written.
            destination.Flush(true); destination.Position = 0; if (destination.Length != expected.Size || Convert.ToHexString(SHA256.HashData(destination)).ToLowerInvariant() != expected.Sha256) throw new InvalidDataException("File hash mismatch");
        }
    }

    /// <summary>
    /// Accepts only exactly 64 lowercase hex characters.
    /// </summary>
    static bool Digest(string? value) => value is not null && Regex.IsMatch(value, "^[a-f0-9]{64}$");
    /// <summary>
    /// Both fields are base64. Payload holds the signed release JSON.
    /// </summary>
    sealed record Envelope(string Payload, string Signature);
}
