/*
 * Helpers the tests use to build signed release envelopes, zip packages, lowercase hex SHA-256
 * strings and unique temporary folders. Folder creates the directory, and each test class deletes
 * it in Dispose.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Veldenex.Tests;

/// <summary>Signed envelopes, zip packages and temporary folders made by the tests.</summary>
static class Signing
{
	internal static byte[] Envelope(RSA key, object release, JsonSerializerOptions options)
	{
		// The release is serialized with the caller's options, and the signature covers exactly
		// these payload bytes.
		byte[] payload = JsonSerializer.SerializeToUtf8Bytes(release, options);
		// Signs with RSA-PSS over SHA-256; both the payload and the signature are Base64 in the
		// envelope.
		return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) });
	}

	/// <summary>
	/// Lowercase hex, the same form used in the manifests and the bundle index.
	/// </summary>
	internal static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

	internal static string Zip(string path, params (string Name, byte[] Content)[] entries)
	{
		// Disposing the archive completes the zip file before its path is returned.
		using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
			foreach (var (name, content) in entries)
				using (Stream stream = zip.CreateEntry(name).Open()) stream.Write(content);
		return path;
	}

	internal static string Folder()
	{
		// A GUID in the name keeps parallel tests out of each other's folders.
		string path = Path.Combine(Path.GetTempPath(), "veldenex-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(path);
		return path;
	}
}
