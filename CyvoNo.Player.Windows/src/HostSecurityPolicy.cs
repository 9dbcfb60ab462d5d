using System.Security.Cryptography;
using System.Text;

namespace CyvoNo.Player.Windows;

/// <summary>
/// The one CMS origin a player serves: its page, its bridge and its profile belong to it alone.
/// </summary>
internal sealed class HostSecurityPolicy(Uri origin)
{
	internal static Uri ValidateOrigin(string value)
	{
		// Only a bare https origin passes: no credentials, path, query or fragment.
		if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0
				|| uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0)
			throw new InvalidOperationException("Server origin must be an https origin without a path.");
		return uri;
	}
	internal bool IsSameOrigin(Uri uri) =>
		uri.IsAbsoluteUri && uri.Scheme == origin.Scheme && uri.Host.Equals(origin.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == origin.Port;
	/// <summary>
	/// One folder per server, named after the SHA-256 of its lower-case origin, so two servers never
	/// share a session, media or browser profile.
	/// </summary>
	internal static string GetProfileDirectory(string localData, Uri origin) =>
		Path.Combine(localData, "Veldenex", "PlayerData", "profile-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origin.GetLeftPart(UriPartial.Authority).ToLowerInvariant()))).Substring(0, 32).ToLowerInvariant());
}
