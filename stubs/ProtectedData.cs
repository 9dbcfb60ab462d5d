// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), compiled into the player on
// build hosts other than Windows when no Windows runtime identifier is given. It encrypts for real,
// with AES-GCM under a random 256-bit key kept in a file that only the current user may read; the
// entropy is bound as associated data.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
	public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		byte[] result = new byte[12 + 16 + userData.Length];
		RandomNumberGenerator.Fill(result.AsSpan(0, 12));
		using AesGcm aes = new(Key(), 16);
		aes.Encrypt(result.AsSpan(0, 12), userData, result.AsSpan(28), result.AsSpan(12, 16), optionalEntropy);
		return result;
	}

	public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		if (encryptedData.Length < 28) throw new CryptographicException("Protected data is too short.");
		byte[] result = new byte[encryptedData.Length - 28];
		using AesGcm aes = new(Key(), 16);
		aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), result, optionalEntropy);
		return result;
	}

	static byte[] Key()
	{
		string path = IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Veldenex", "protected-data.key");
		if (IO.File.Exists(path)) return IO.File.ReadAllBytes(path);
		IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(path)!);
		byte[] key = RandomNumberGenerator.GetBytes(32);
		try
		{
			using var stream = new IO.FileStream(path, new IO.FileStreamOptions { Mode = IO.FileMode.CreateNew, Access = IO.FileAccess.Write, UnixCreateMode = IO.UnixFileMode.UserRead | IO.UnixFileMode.UserWrite });
			stream.Write(key);
			stream.Flush(true);
			return key;
		}
		catch (IO.IOException) when (IO.File.Exists(path)) { return IO.File.ReadAllBytes(path); }
	}
}
