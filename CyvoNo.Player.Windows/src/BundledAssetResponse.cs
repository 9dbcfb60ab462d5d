namespace CyvoNo.Player.Windows;

/// <summary>A bundled asset answered in place of the CMS origin; Headers are CRLF-separated.</summary>
internal sealed record BundledAssetResponse(int StatusCode, string ContentType, byte[] Content, string Headers);
