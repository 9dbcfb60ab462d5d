namespace CyvoNo.Player.Windows;

/// <summary>
/// A refusal the page may see: the bridge answers with its WINDOWS_… code and nothing more.
/// </summary>
internal sealed class NativePlayerException(string code) : Exception(code)
{
	internal string Code { get; } = code;
}
