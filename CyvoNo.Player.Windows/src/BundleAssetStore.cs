/*
 * Loads the static browser files listed in a bundle manifest into memory once and serves them to
 * in-app requests. The constructor checks the manifest, every entry's path, the sizes and the
 * SHA-256 digests, and throws on the first problem, so no store exists for a bundle that fails any
 * check. TryResolve then maps a same-origin GET or HEAD URL to a stored asset, with "/player"
 * standing for the entry page. The two media records at the end only carry data.
 */
namespace CyvoNo.Player.Windows;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

internal sealed partial class BundleAssetStore
{
    private readonly Dictionary<string, Asset> files = new(StringComparer.Ordinal);
    private readonly HostSecurityPolicy policy;
    private readonly string entryPath;
    internal const string ResponseHeaders = "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\n";
    internal BundleAssetStore(string bundleRoot, Uri serverOrigin)
    {
        policy = new(serverOrigin);
        var root = Path.GetFullPath(bundleRoot);
        ActivityExecutor.RejectReparsePoints(root);
        var indexPath = Path.Combine(root, "index.json");
        ActivityExecutor.RejectReparsePoints(indexPath);
        // The manifest is capped at 512 KiB (524,288 bytes) before it is read or parsed.
        if (new FileInfo(indexPath).Length > 512 * 1024) throw new InvalidOperationException("Bundled player manifest is too large.");
        // Any JSON property with no matching record member makes deserialization throw, and a null
        // result counts as an invalid manifest.
        var index = JsonSerializer.Deserialize<BundleIndex>(File.ReadAllBytes(indexPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow }) ?? throw new InvalidOperationException("Bundled player manifest is invalid.");
        // Each listed value must match exactly, and the manifest must hold between 1 and 512
        // non-null file entries.
        if (index.FormatVersion is not 1 || index.Owner != "veldenex-windows-player-browser-assets-v1" || index.EntryPath != "/player.html" || index.Files is null || index.Files.Length is < 1 or > 512 || index.Files.Any(file => file is null)) throw new InvalidOperationException("Bundled player manifest is invalid.");
        entryPath = index.EntryPath;
        long total = 0;
        foreach (var entry in index.Files)
        {
            // URL paths under "/api" or equal to "/player" are refused because requests for those
            // paths are not served from the bundle. The `?? ""` turns a missing digest into a
            // failed 64-hex-digit match.
            if (!IsCanonicalUrlPath(entry.UrlPath) || entry.UrlPath.StartsWith("/api/", StringComparison.Ordinal) || entry.UrlPath == "/api" || entry.UrlPath == "/player" || !Digest().IsMatch(entry.Sha256 ?? "") || !IsSafeRelativePath(entry.RelativePath)) throw new InvalidOperationException("Bundled player asset entry is invalid.");
            var candidate = Path.GetFullPath(Path.Combine(root, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
            // The separator appended to the root stops a sibling folder such as "bundle2" from
            // passing as a child of "bundle".
            if (!candidate.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Bundled player asset path is invalid.");
            ActivityExecutor.RejectReparsePoints(candidate);
            var length = new FileInfo(candidate).Length;
            total += length;
            // The limits are 32 MiB per file and 128 MiB in total, and the total is checked after
            // each file is added. For example, with five 30 MiB files the fifth brings the total
            // to 150 MiB and the constructor throws.
            if (length > 32L * 1024 * 1024 || total > 128L * 1024 * 1024) throw new InvalidOperationException("Bundled player assets exceed the size limit.");
            var content = File.ReadAllBytes(candidate);
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(content), Convert.FromHexString(entry.Sha256))) throw new InvalidOperationException("Bundled player asset integrity check failed. Reinstall the player.");
            // Keys are compared ordinally, so "/a.js" and "/A.js" are separate assets, while an
            // exact duplicate throws.
            if (!files.TryAdd(entry.UrlPath, new(content, ContentType(entry.UrlPath)))) throw new InvalidOperationException("Bundled player manifest contains duplicate assets.");
        }
        if (!files.ContainsKey(entryPath)) throw new InvalidOperationException("Bundled player entry is missing.");
    }
    internal bool TryResolve(Uri uri, string method, out BundledAssetResponse? response)
    {
        response = null;
        if (!policy.IsSameOrigin(uri) || (method is not "GET" and not "HEAD")) return false;
        // The raw text is checked because Uri may unescape or rewrite characters in AbsolutePath.
        // Any percent sign or backslash is refused rather than mapped.
        var raw = uri.OriginalString.Split(['?', '#'])[0];
        if (raw.Contains('%') || raw.Contains('\\')) return false;
        var target = uri.AbsolutePath;
        if (!IsCanonicalUrlPath(target)) return false;
        // A query string is allowed only on the entry page or its "/player" alias.
        if (uri.Query.Length != 0 && target != "/player" && target != entryPath) return false;
        var key = target == "/player" ? entryPath : target;
        if (!files.TryGetValue(key, out var asset)) return false;
        // HEAD gets the full Content-Length but an empty body.
        var headers = ResponseHeaders + $"Content-Length: {asset.Content.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)}\r\n";
        response = new(200, asset.ContentType, method == "HEAD" ? [] : asset.Content, headers);
        return true;
    }
    /// <summary>
    /// The length must be more than 1, so "/" alone is refused.
    /// </summary>
    private static bool IsCanonicalUrlPath(string? value) => value is not null and { Length: > 1 and <= 1024 } && value[0] == '/' && IsSafeRelativePath(value[1..]);
    /// <summary>
    /// An empty segment, as in "a//b" or a trailing slash, fails the one-or-more segment pattern.
    /// </summary>
    private static bool IsSafeRelativePath(string? value) => value is not null and { Length: > 0 and <= 1024 } && !value.StartsWith('/') && !value.Contains('\\') && value.Split('/').All(segment => segment is not ("." or "..") && Segment().IsMatch(segment));
    /// <summary>
    /// The type comes from the lower-cased extension, so "/Logo.PNG" gets "image/png". Any other
    /// extension falls back to "application/octet-stream".
    /// </summary>
    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".ico" => "image/x-icon",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        ".otf" => "font/otf",
        _ => "application/octet-stream"
    };
    [GeneratedRegex("^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant)] private static partial Regex Digest();
    [GeneratedRegex("^[A-Za-z0-9_@.-]+$", RegexOptions.CultureInvariant)] private static partial Regex Segment();
    private sealed record BundleIndex(int FormatVersion, string Owner, string EntryPath, BundleFile[] Files);
    private sealed record BundleFile(string UrlPath, string RelativePath, string Sha256);
    private sealed record Asset(byte[] Content, string ContentType);
}

internal sealed record NativeMediaAsset(string Id, string Uri, string Type, string MimeType, long Size, string Sha256);
internal sealed record NativeMediaGeneration(string GenerationId, JsonElement Manifest, NativeMediaAsset[] Assets, string? SelectedPlaylistId = null);
