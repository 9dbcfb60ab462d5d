using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyvoNo.Player.Windows;

/// <summary>
/// Keeps the media of the active, previous and pending generations in a folder of the profile.
/// Assets are stored by their SHA-256, published by an atomic move once their size and digest
/// match, and state.json switches generations in one atomic write.
/// </summary>
internal sealed class DurableMediaStore
{
    static readonly Regex Digest = new("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    static readonly Regex GenerationId = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$", RegexOptions.CultureInvariant);
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly string root;
    readonly NativeCmsSession session;
    readonly DurableMediaStoreOptions options;
    readonly SemaphoreSlim gate = new(1, 1);

    internal DurableMediaStore(string root, NativeCmsSession session, DurableMediaStoreOptions? options = null)
    {
        this.root = Path.GetFullPath(root);
        this.session = session;
        this.options = options ?? new DurableMediaStoreOptions();
        ActivityExecutor.RejectReparsePoints(this.root);
        Directory.CreateDirectory(Path.Combine(this.root, "assets"));
        Directory.CreateDirectory(Path.Combine(this.root, "partial"));
        Directory.CreateDirectory(Path.Combine(this.root, "generations"));
        // An activation that stopped half-way is finished before anything else reads the store.
        if (ReadState() is { ActivationPending: true } interrupted) Settle(interrupted);
    }

    internal NativeMediaStorageStatus Status()
    {
        var state = ReadState();
        return new(UsedBytes(), options.QuotaBytes, options.ReserveBytes, state.Active ?? "", state.Previous ?? "", state.ActivationPending);
    }

    /// <summary>
    /// Downloads what the generation lacks and keeps it as pending activation. A partial download
    /// stays and is resumed from its length by the next call.
    /// </summary>
    internal async Task<NativeMediaStorageStatus> StageAsync(string digest, string generationId, string? selectedPlaylistId, CancellationToken cancellationToken)
    {
        if (!GenerationId.IsMatch(generationId)) throw new NativePlayerException("WINDOWS_REQUEST_INVALID");
        var manifest = session.RequireDesiredManifest(digest);
        NativeMediaAsset[] assets;
        try { assets = manifest.GetProperty("assets").Deserialize<NativeMediaAsset[]>(Json) ?? throw new JsonException(); }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException) { throw new NativePlayerException("WINDOWS_MANIFEST_INVALID"); }
        if (assets.Any(asset => asset is null || asset.Id is null || asset.MimeType is null || asset.Uri is null || !NativeCmsSession.IsProtectedMediaPath(asset.Uri) || asset.Sha256 is null || !Digest.IsMatch(asset.Sha256) || asset.Size < 0))
            throw new NativePlayerException("WINDOWS_MANIFEST_INVALID");
        await gate.WaitAsync(cancellationToken);
        try
        {
            var missing = assets.Where(asset => !File.Exists(AssetPath(asset.Sha256))).DistinctBy(asset => asset.Sha256).ToArray();
            long needed = missing.Sum(asset => asset.Size);
            // Every limit is checked before the first byte is downloaded.
            if (missing.Any(asset => asset.Size > options.MaximumAssetBytes)) throw new NativePlayerException("WINDOWS_MEDIA_TOO_LARGE");
            if (UsedBytes() + needed > options.QuotaBytes) throw new NativePlayerException("WINDOWS_MEDIA_QUOTA_EXCEEDED");
            if ((options.AvailableBytes?.Invoke() ?? new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace) - needed < options.ReserveBytes) throw new NativePlayerException("WINDOWS_MEDIA_RESERVE_EXCEEDED");
            foreach (var asset in missing) await DownloadAsync(asset, cancellationToken);
            Atomic(GenerationPath(generationId), JsonSerializer.SerializeToUtf8Bytes(new NativeMediaGeneration(generationId, manifest, assets, selectedPlaylistId), Json));
            Atomic(StatePath, JsonSerializer.SerializeToUtf8Bytes(ReadState() with { Pending = generationId }, Json));
            options.Fault?.Invoke("stage");
            return Status();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Makes the pending generation active and the former active one previous in one write, then
    /// deletes what neither uses.
    /// </summary>
    internal async Task<NativeMediaStorageStatus> ActivateAsync(string generationId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var state = ReadState();
            if (state.Pending != generationId) throw new NativePlayerException("WINDOWS_MEDIA_NOT_STAGED");
            state = new MediaState(generationId, state.Active, null, true);
            Atomic(StatePath, JsonSerializer.SerializeToUtf8Bytes(state, Json));
            options.Fault?.Invoke("activate");
            Settle(state);
            return Status();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Opens a media path of the active generation, as the page asks for it; null for anything else.
    /// </summary>
    internal NativeMediaResponse? Open(string path)
    {
        if (ReadState().Active is not { } active) return null;
        var asset = ReadGeneration(active).Assets.FirstOrDefault(value => value.Uri == path);
        if (asset is null) return null;
        var file = AssetPath(asset.Sha256);
        ActivityExecutor.RejectReparsePoints(file);
        var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        return new(200, asset.MimeType, stream, BundleAssetStore.ResponseHeaders + $"Content-Length: {stream.Length.ToString(CultureInfo.InvariantCulture)}\r\n");
    }

    async Task DownloadAsync(NativeMediaAsset asset, CancellationToken cancellationToken)
    {
        var part = Path.Combine(root, "partial", asset.Sha256 + ".part");
        ActivityExecutor.RejectReparsePoints(part);
        long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (offset >= asset.Size) offset = 0;
        using (var response = await session.SendMediaAsync(asset.Uri, offset, cancellationToken))
        {
            // A server that ignores the range answers 200 with the whole asset, which restarts the
            // file from its beginning.
            if (response.StatusCode == HttpStatusCode.OK) offset = 0;
            else if (response.StatusCode != HttpStatusCode.PartialContent || offset == 0) throw new NativePlayerException("WINDOWS_MEDIA_DOWNLOAD_FAILED");
            using var output = new FileStream(part, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None);
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            var buffer = new byte[65536];
            int read;
            try
            {
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    if (output.Length + read > asset.Size) throw new NativePlayerException("WINDOWS_MEDIA_INTEGRITY_FAILED");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }
            finally { output.Flush(true); }
        }
        if (new FileInfo(part).Length != asset.Size) throw new NativePlayerException("WINDOWS_MEDIA_DOWNLOAD_INCOMPLETE");
        using (var check = File.OpenRead(part))
        {
            if (Convert.ToHexString(await SHA256.HashDataAsync(check, cancellationToken)).ToLowerInvariant() != asset.Sha256)
            {
                check.Close();
                File.Delete(part);
                throw new NativePlayerException("WINDOWS_MEDIA_INTEGRITY_FAILED");
            }
        }
        File.Move(part, AssetPath(asset.Sha256), true);
        options.Fault?.Invoke("publish");
    }

    /// <summary>
    /// Deletes the assets and generations that neither the active, the previous nor a pending
    /// generation uses, then records the activation as finished.
    /// </summary>
    void Settle(MediaState state)
    {
        string[] kept = new[] { state.Active, state.Previous, state.Pending }.OfType<string>().ToArray();
        var used = kept.SelectMany(id => ReadGeneration(id).Assets).Select(asset => asset.Sha256).ToHashSet(StringComparer.Ordinal);
        foreach (var file in Directory.GetFiles(Path.Combine(root, "assets")).Where(file => !used.Contains(Path.GetFileName(file)))) File.Delete(file);
        foreach (var file in Directory.GetFiles(Path.Combine(root, "generations")).Where(file => !kept.Contains(Path.GetFileNameWithoutExtension(file)))) File.Delete(file);
        Atomic(StatePath, JsonSerializer.SerializeToUtf8Bytes(state with { ActivationPending = false }, Json));
    }

    string StatePath => Path.Combine(root, "state.json");
    string AssetPath(string sha256) => Path.Combine(root, "assets", sha256);
    string GenerationPath(string id) => Path.Combine(root, "generations", id + ".json");
    long UsedBytes() => Directory.GetFiles(Path.Combine(root, "assets")).Sum(file => new FileInfo(file).Length);

    MediaState ReadState()
    {
        ActivityExecutor.RejectReparsePoints(StatePath);
        return File.Exists(StatePath) ? JsonSerializer.Deserialize<MediaState>(File.ReadAllBytes(StatePath), Json) ?? throw new InvalidOperationException("Media state is invalid.") : new MediaState(null, null, null, false);
    }

    NativeMediaGeneration ReadGeneration(string id)
    {
        ActivityExecutor.RejectReparsePoints(GenerationPath(id));
        return JsonSerializer.Deserialize<NativeMediaGeneration>(File.ReadAllBytes(GenerationPath(id)), Json) ?? throw new InvalidOperationException("Media generation is invalid.");
    }

    static void Atomic(string path, byte[] bytes)
    {
        var temporary = path + ".new";
        ActivityExecutor.RejectReparsePoints(temporary);
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    sealed record MediaState(string? Active, string? Previous, string? Pending, bool ActivationPending);
}

/// <summary>Durable native media status returned to the application service.</summary>
/// <param name="UsedBytes">Published staged bytes.</param>
/// <param name="QuotaBytes">Configured media quota.</param>
/// <param name="ReserveBytes">Configured free-space reserve.</param>
/// <param name="ActiveGenerationId">Current active media generation identifier.</param>
/// <param name="PreviousGenerationId">Previous media generation identifier, if retained.</param>
/// <param name="ActivationPending">Whether an atomic manifest activation is still pending.</param>
internal sealed record NativeMediaStorageStatus(
    long UsedBytes,
    long QuotaBytes,
    long ReserveBytes,
    string ActiveGenerationId,
    string PreviousGenerationId,
    bool ActivationPending);

/// <summary>Response/asset pair created from a native media path.</summary>
/// <param name="StatusCode">HTTP-style status code.</param>
/// <param name="ContentType">Response content type.</param>
/// <param name="Content">Media content stream.</param>
/// <param name="Headers">Serialized response headers.</param>
internal sealed record NativeMediaResponse(
    int StatusCode,
    string ContentType,
    Stream Content,
    string Headers);

/// <summary>Configuration options for the durable media store.</summary>
/// <param name="QuotaBytes">Maximum persisted media size before quota pressure.</param>
/// <param name="ReserveBytes">Free-space reserve required before finalization.</param>
/// <param name="MaximumAssetBytes">Maximum accepted asset size.</param>
/// <param name="AvailableBytes">Optional disk-space provider.</param>
/// <param name="Fault">Optional durability fault callback.</param>
internal sealed record DurableMediaStoreOptions(
    long QuotaBytes = 8589934592L,
    long ReserveBytes = 536870912L,
    long MaximumAssetBytes = 2147483648L,
    Func<long>? AvailableBytes = null,
    Action<string>? Fault = null);
