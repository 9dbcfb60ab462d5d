/*
 * Dispatches each page message by its operation name to the session, the activity runner or the
 * media store, and wraps the outcome in a versioned response envelope. For the operations it
 * unpacks itself, the payload goes to NativeCmsSession.ExactFields with the field names expected:
 * none for the status calls, one text field for activity and activation, and three for staging.
 * Any exception becomes an envelope with ok false, which echoes the request id when parsing got
 * far enough to read it.
 */
using System.Text.Json;

namespace CyvoNo.Player.Windows;

/// <summary>
/// Where the page's messages meet native code: one request string in, one response string out. A
/// failure answers only its WINDOWS_… code, never a message or a stack trace.
/// </summary>
internal sealed class NativeBridge(NativeCmsSession session, ActivityExecutor activities, DurableMediaStore media)
{
	static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	internal async Task<string> HandleAsync(string message, CancellationToken cancellationToken)
	{
		// Declared outside the try so the failure envelope can still echo the id; it stays null
		// when Parse throws.
		string? id = null;
		try
		{
			NativeBridgeRequest request = NativeBridgeRequest.Parse(message);
			id = request.Id;
			JsonElement payload = request.Payload;
			object? result = request.Operation switch
			{
				"session.status" => Empty(payload, session.Status),
				"session.register" => await session.RegisterAsync(payload, cancellationToken),
				"session.enrollment.create" => await session.CreateEnrollmentAsync(payload, cancellationToken),
				"session.enrollment.poll" => await session.PollEnrollmentAsync(payload, cancellationToken),
				"cms.fetch" => await session.FetchAsync(payload, cancellationToken),
				"activity.run" => new { exitCode = await activities.RunAsync(Field(payload, "activityId"), cancellationToken) },
				"media.status" => Empty(payload, media.Status),
				"media.stage" => await Stage(payload, cancellationToken),
				"media.activate" => await media.ActivateAsync(Field(payload, "generationId"), cancellationToken),
				_ => throw new NativePlayerException("WINDOWS_REQUEST_INVALID"),
			};
			return JsonSerializer.Serialize(new { type = "veldenex-windows-response", version = 1, id, ok = true, result }, Json);
		}
		catch (Exception exception)
		{
			// Only NativePlayerException codes reach the page; every other exception, JSON and IO
			// failures included, becomes the one generic code.
			string error = exception is NativePlayerException native ? native.Code : "WINDOWS_OPERATION_FAILED";
			return JsonSerializer.Serialize(new { type = "veldenex-windows-response", version = 1, id, ok = false, error }, Json);
		}
	}
	Task<NativeMediaStorageStatus> Stage(JsonElement payload, CancellationToken cancellationToken)
	{
		NativeCmsSession.ExactFields(payload, "digest", "generationId", "selectedPlaylistId");
		JsonElement playlist = payload.GetProperty("selectedPlaylistId");
		// selectedPlaylistId must be present but may be JSON null, which GetString returns as
		// null; numbers, objects and arrays are refused.
		if (playlist.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)) throw new NativePlayerException("WINDOWS_REQUEST_INVALID");
		return media.StageAsync(NativeCmsSession.Text(payload, "digest"), NativeCmsSession.Text(payload, "generationId"), playlist.GetString(), cancellationToken);
	}
	static string Field(JsonElement payload, string name)
	{
		NativeCmsSession.ExactFields(payload, name);
		return NativeCmsSession.Text(payload, name);
	}
	static object Empty(JsonElement payload, Func<object> operation)
	{
		NativeCmsSession.ExactFields(payload);
		return operation();
	}
}
