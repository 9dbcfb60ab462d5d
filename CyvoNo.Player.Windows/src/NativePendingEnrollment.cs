namespace CyvoNo.Player.Windows;

/// <summary>An enrollment request waiting for approval in the CMS.</summary>
internal sealed record NativePendingEnrollment(string EnrollmentId, string EnrollmentToken, string ExpiresAt, string Name, string ClaimPath);
