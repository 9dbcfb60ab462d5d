namespace CyvoNo.Player.Windows;

/// <summary>A paired display's bearer credential; Epoch tells one pairing from the next.</summary>
internal sealed record NativeCredential(string DisplayId, string Token, string Name, string Epoch);
