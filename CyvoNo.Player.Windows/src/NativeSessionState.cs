namespace CyvoNo.Player.Windows;

/// <summary>The one session a profile keeps; Revision rises with every write.</summary>
internal sealed record NativeSessionState(long Revision, string Origin, string DeviceFingerprint, NativeCredential? Credential, NativePendingEnrollment? Enrollment);
