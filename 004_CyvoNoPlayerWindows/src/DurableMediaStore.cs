namespace CyvoNo.Player.Windows;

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
