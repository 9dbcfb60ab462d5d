using System.Security.Cryptography;
using System.Text.Json;

namespace CyvoNo.Player.Windows;

/// <summary>
/// Keeps the profile's session in session.bin, protected with DPAPI for the current user. Writes
/// are atomic, one at a time, and only over the revision the writer read.
/// </summary>
internal sealed class EncryptedSessionVault
{
	readonly string path;
	readonly string origin;
	readonly object sync = new();
	internal EncryptedSessionVault(string profileDirectory, Uri origin)
	{
		path = Path.Combine(Path.GetFullPath(profileDirectory), "session.bin");
		this.origin = origin.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
	}
	internal NativeSessionState Read()
	{
		lock (sync)
		{
			ActivityExecutor.RejectReparsePoints(path);
			if (!File.Exists(path))
			{
				// The first read makes the state, with a device fingerprint that stays for the
				// profile's life.
				var state = new NativeSessionState(0, origin, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(), null, null);
				Write(state);
				return state;
			}
			if (new FileInfo(path).Length > 1_048_576) throw new InvalidOperationException("Player session is too large.");
			byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
			try { return JsonSerializer.Deserialize<NativeSessionState>(plain) ?? throw new InvalidOperationException("Player session is invalid."); }
			finally { CryptographicOperations.ZeroMemory(plain); }
		}
	}
	internal void Replace(long revision, NativeSessionState state)
	{
		lock (sync)
		{
			if (Read().Revision != revision) throw new NativePlayerException("WINDOWS_SESSION_CHANGED");
			Write(state with { Revision = revision + 1 });
		}
	}
	/// <summary>
	/// Clears the credential only while it is still the one with this epoch.
	/// </summary>
	internal void Revoke(string epoch)
	{
		lock (sync)
		{
			var state = Read();
			if (state.Credential?.Epoch == epoch) Write(state with { Revision = state.Revision + 1, Credential = null });
		}
	}
	void Write(NativeSessionState state)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		string temporary = path + ".new";
		ActivityExecutor.RejectReparsePoints(temporary);
		byte[] plain = JsonSerializer.SerializeToUtf8Bytes(state);
		try
		{
			using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
			{ stream.Write(ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); stream.Flush(true); }
		}
		finally { CryptographicOperations.ZeroMemory(plain); }
		File.Move(temporary, path, true);
	}
}
