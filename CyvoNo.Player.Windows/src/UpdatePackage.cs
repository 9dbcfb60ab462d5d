/*
 * Validates and unpacks signed application updates. LoadPolicy reads a small local JSON policy
 * that supplies the feed URL, runtime, channel and RSA public key. Verify checks a manifest
 * envelope's RSA-PSS/SHA-256 signature with that key, then checks the signed release fields
 * against the policy. Extract takes the release returned by Verify, checks the archive's length
 * and digest against it, then copies the entries under a runtime prefix into a new staging
 * directory. NoLinks and Https are shared checks used by all three steps.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvoNo.Player.Windows;

internal static class UpdatePackage
{
    /// <summary>
    /// Unknown JSON members throw, so an extra field in the policy, envelope or payload rejects the
    /// whole document.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    internal const long MaxPackageBytes = 512 * 1024 * 1024;
    /// <summary>
    /// The long literal keeps 2 × 1024³ = 2147483648 from overflowing int arithmetic.
    /// </summary>
    internal const long MaxExpandedBytes = 2L * 1024 * 1024 * 1024;
    internal static void NoLinks(string path)
    {
        // Walks from the full path up through each parent to the root, and throws on any existing
        // component that is a reparse point. Components that do not exist are skipped, so a
        // staging directory not yet created still passes.
        for (string? current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked update paths are forbidden."); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
    }
    internal static Uri Https(string value)
    {
        // Returns the parsed absolute HTTPS URI, so callers can compare origins.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidDataException("Update URLs must use HTTPS without credentials or fragments.");
        return uri;
    }
    internal static UpdatePolicy LoadPolicy(string path)
    {
        NoLinks(path);
        // The size is checked before reading, so at most 32 KiB is ever parsed.
        if (new FileInfo(path).Length > 32 * 1024) throw new InvalidDataException("Update policy too large.");
        UpdatePolicy policy = JsonSerializer.Deserialize<UpdatePolicy>(File.ReadAllBytes(path), Json) ?? throw new InvalidDataException();
        Https(policy.FeedUrl);
        if (policy.Runtime is not ("win-x64" or "win-arm64") || policy.InstalledSequence < 0 || !System.Text.RegularExpressions.Regex.IsMatch(policy.Channel ?? string.Empty, "^[a-z0-9-]{1,32}$"))
            throw new InvalidDataException("Invalid update policy.");
        using RSA key = RSA.Create(); key.ImportFromPem(policy.PublicKeyPem);
        // Importing the PEM here rejects malformed keys or keys under 3072 bits at load time, not
        // at the first update check.
        if (key.KeySize < 3072) throw new InvalidDataException("Update key too small.");
        return policy;
    }
    internal static UpdateRelease Verify(byte[] envelopeBytes, UpdatePolicy policy, DateTimeOffset now)
    {
        if (envelopeBytes.Length > 32 * 1024) throw new InvalidDataException("Update manifest too large.");
        UpdateEnvelope envelope = JsonSerializer.Deserialize<UpdateEnvelope>(envelopeBytes, Json) ?? throw new InvalidDataException();
        // The signature covers the raw decoded payload bytes and is checked before those bytes are
        // parsed, so every release field comes from signed data.
        byte[] payload = Convert.FromBase64String(envelope.Payload);
        using RSA key = RSA.Create(); key.ImportFromPem(policy.PublicKeyPem);
        if (key.KeySize < 3072 || !key.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new InvalidDataException("Update signature invalid.");
        UpdateRelease release = JsonSerializer.Deserialize<UpdateRelease>(payload, Json) ?? throw new InvalidDataException();
        if (release.SchemaVersion != 1 || release.Sequence < 1 || release.Channel != policy.Channel || release.Runtime != policy.Runtime || release.ExpiresAt <= now || release.ExpiresAt > now.AddDays(31) || release.PackageSize is < 1 or > MaxPackageBytes || !System.Text.RegularExpressions.Regex.IsMatch(release.Sha256 ?? string.Empty, "^[a-f0-9]{64}$") || !System.Text.RegularExpressions.Regex.IsMatch(release.Version ?? string.Empty, "^[a-zA-Z0-9][a-zA-Z0-9.+-]{0,63}$"))
            throw new InvalidDataException("Update metadata invalid or expired.");
        if (Https(release.PackageUrl).GetLeftPart(UriPartial.Authority) != Https(policy.FeedUrl).GetLeftPart(UriPartial.Authority)) throw new InvalidDataException("Update package must use the feed origin.");
        return release;
    }
    internal static void Extract(string archive, string destination, UpdateRelease release)
    {
        NoLinks(archive); NoLinks(destination);
        // The length is checked before hashing, and the whole file is hashed.
        using (FileStream package = File.OpenRead(archive)) if (package.Length != release.PackageSize || Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant() != release.Sha256) throw new InvalidDataException("Update package digest or length mismatch.");
        // Requiring a fresh directory means extraction never mixes with earlier files.
        if (Directory.Exists(destination)) throw new IOException("Update staging directory exists.");
        using ZipArchive zip = ZipFile.OpenRead(archive);
        if (zip.Entries.Count is < 1 or > 10000) throw new InvalidDataException("Update entry count invalid.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); string prefix = $"Veldenex-Player-{release.Runtime}/app/"; long expanded = 0; var accepted = new List<(ZipArchiveEntry Entry, string Relative)>();
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            string name = entry.FullName;
            // The upper 16 bits of ExternalAttributes hold the Unix mode, and 0xA000 there marks a
            // symlink. 0x0400 is the Windows reparse-point flag. Duplicates compare
            // case-insensitively after trimming a trailing slash, so "App/" and "app" collide.
            if (name.Length > 220 || name.Contains('\\') || name.StartsWith('/') || name.TrimEnd('/').Split('/').Any(part => part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.Any(c => c < 32 || ":*?\"<>|".Contains(c)) || System.Text.RegularExpressions.Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\\.)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) || (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) || ((entry.ExternalAttributes & 0x0400) != 0) || !names.Add(name.TrimEnd('/'))) throw new InvalidDataException("Unsafe update archive entry.");
            expanded = checked(expanded + entry.Length); if (expanded > MaxExpandedBytes || entry.Length > MaxPackageBytes) throw new InvalidDataException("Expanded update too large.");
            // Only files under the prefix are kept, with the prefix stripped:
            // "Veldenex-Player-win-x64/app/browser-assets/index.json" becomes
            // "browser-assets/index.json". Other entries are still validated above.
            if (name.StartsWith(prefix, StringComparison.Ordinal) && !name.EndsWith('/')) accepted.Add((entry, name[prefix.Length..]));
        }
        if (!accepted.Any(f => f.Relative == "CyvoNo.Player.Windows.exe") || !accepted.Any(f => f.Relative == "browser-assets/index.json")) throw new InvalidDataException("Update lacks player or browser bundle.");
        Directory.CreateDirectory(destination);
        // On any failure, the partly filled staging directory is deleted before the exception is
        // rethrown.
        try
        {
            foreach (var item in accepted)
            {
                string target = Path.Combine(destination, item.Relative.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using Stream input = item.Entry.Open(); using FileStream output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                byte[] buffer = new byte[65536]; int read;
                // Stops as soon as the written bytes would exceed the entry's declared length.
                while ((read = input.Read(buffer)) > 0) { if (output.Length + read > item.Entry.Length) throw new InvalidDataException("Expanded entry exceeds declared size."); output.Write(buffer, 0, read); }
                // The flush reaches the disk before the length check, and an entry shorter than
                // declared is also rejected.
                output.Flush(true); if (output.Length != item.Entry.Length) throw new InvalidDataException("Truncated update entry.");
            }
        }
        catch { Directory.Delete(destination, true); throw; }
    }
}
internal sealed record UpdateTimings(TimeSpan InitialCheck, TimeSpan Poll, TimeSpan Stop, TimeSpan Probation, TimeSpan Stable)
{
    /// <summary>
    /// Each read of Default builds a new instance.
    /// </summary>
    internal static UpdateTimings Default => new(TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(14), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromSeconds(25));
}
