namespace Veldenex.DeviceAgent;

/// <summary>
/// The enrolment secret: the management server, the bearer credential and the device id the
/// server must answer with.
/// </summary>
internal sealed record Secrets(string Server, string Credential, string DeviceId);
