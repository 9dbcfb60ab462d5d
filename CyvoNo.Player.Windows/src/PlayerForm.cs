/*
 * Hosts the player page in a WebView2 control whose requests to the configured origin are answered
 * locally, and routes page messages to the native bridge. The constructor builds the per-origin
 * profile, the encrypted session, the bundled assets, the media store and the bridge, then applies
 * the first display mode. OnLoad wires the stop event, the control listener and the WebView2
 * handlers before navigating. Control commands run on the UI thread through Invoke, and closing
 * cancels the token shared by the listener and every bridge call.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace CyvoNo.Player.Windows;

/// <summary>
/// The player window: the bundled page under the CMS origin in WebView2, the native bridge behind
/// it, and the display modes the agent sets over the control pipe.
/// </summary>
internal sealed class PlayerForm : Form
{
	const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	readonly PlayerConfiguration configuration;
	readonly string configurationPath;
	readonly Uri origin;
	readonly HostSecurityPolicy policy;
	readonly string profile;
	readonly NativeCmsSession session;
	readonly BundleAssetStore assets;
	readonly DurableMediaStore media;
	readonly NativeBridge bridge;
	readonly WebView2 view = new() { Dock = DockStyle.Fill };
	readonly CancellationTokenSource closing = new();
	RegisteredWaitHandle? supervisedStop;

	internal PlayerForm(PlayerConfiguration configuration, string configurationPath)
	{
		this.configuration = configuration;
		this.configurationPath = configurationPath;
		origin = new Uri(configuration.ServerOrigin);
		policy = new(origin);
		profile = HostSecurityPolicy.GetProfileDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), origin);
		session = new NativeCmsSession(new EncryptedSessionVault(profile, origin), origin);
		assets = new BundleAssetStore(Path.Combine(AppContext.BaseDirectory, "browser-assets"), origin);
		media = new DurableMediaStore(Path.Combine(profile, "media"), session);
		bridge = new NativeBridge(session, new ActivityExecutor(configuration), media);
		Text = "Veldenex Player";
		Controls.Add(view);
		SetMode(configuration.Kiosk ? "player_kiosk" : configuration.Fullscreen ? "player_fullscreen" : "player_window");
	}

	protected override async void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		// Under the update supervisor, the named event asks this player to stop.
		if (Environment.GetEnvironmentVariable("VELDENEX_SUPERVISED_STOP") is { Length: > 0 } stopName)
			supervisedStop = ThreadPool.RegisterWaitForSingleObject(EventWaitHandle.OpenExisting(stopName), (_, _) => BeginInvoke(Close), null, Timeout.Infinite, true);
		_ = ManagedPlayerControl.Run(type => Task.FromResult(Invoke(() => Apply(type))), closing.Token);
		// The WebView2 user data lives inside the per-origin profile, so the cookies and storage
		// of different servers stay apart.
		var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "WebView2"));
		await view.EnsureCoreWebView2Async(environment);
		var core = view.CoreWebView2;
		// The filter catches every request to the origin in any context, so Resolve sees page,
		// script and media loads alike.
		core.AddWebResourceRequestedFilter(origin.GetLeftPart(UriPartial.Authority) + "/*", CoreWebView2WebResourceContext.All);
		core.WebResourceRequested += (_, args) => args.Response = Resolve(environment, new Uri(args.Request.Uri), args.Request.Method);
		// Navigation is cancelled unless scheme, host and port all match the origin, and a URL
		// that does not parse counts as foreign.
		core.NavigationStarting += (_, args) => args.Cancel = !Uri.TryCreate(args.Uri, UriKind.Absolute, out var target) || !policy.IsSameOrigin(target);
		core.NewWindowRequested += (_, args) => args.Handled = true;
		core.WebMessageReceived += async (_, args) =>
		{
			string message;
			// A message that is not a string makes TryGetWebMessageAsString throw
			// ArgumentException and is dropped without a reply.
			try { message = args.TryGetWebMessageAsString(); }
			catch (ArgumentException) { return; }
			core.PostWebMessageAsString(await bridge.HandleAsync(message, closing.Token));
		};
		core.Navigate(new Uri(origin, "/player").AbsoluteUri);
	}

	/// <summary>
	/// The origin is answered here, never from the network: native media from the store, the page
	/// from the bundle, anything else 404.
	/// </summary>
	CoreWebView2WebResourceResponse? Resolve(CoreWebView2Environment environment, Uri uri, string method)
	{
		if (!policy.IsSameOrigin(uri)) return null;
		// Media comes from the store only for a query-free GET on a protected path that the store
		// can open; every other request falls through to the bundle.
		if (method == "GET" && uri.Query.Length == 0 && NativeCmsSession.IsProtectedMediaPath(uri.AbsolutePath) && media.Open(uri.AbsolutePath) is { } file)
			return environment.CreateWebResourceResponse(file.Content, file.StatusCode, "OK", "Content-Type: " + file.ContentType + "\r\n" + file.Headers);
		if (assets.TryResolve(uri, method, out var asset) && asset is not null)
			return environment.CreateWebResourceResponse(new MemoryStream(asset.Content), asset.StatusCode, "OK", "Content-Type: " + asset.ContentType + "\r\n" + asset.Headers);
		return environment.CreateWebResourceResponse(null, 404, "Not Found", BundleAssetStore.ResponseHeaders);
	}

	/// <summary>
	/// Applies a control command on the UI thread; a display mode is also kept in the configuration.
	/// </summary>
	bool Apply(string type)
	{
		try
		{
			if (type is "player_autostart_on" or "player_autostart_off")
			{
				using RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey);
				// The Run value quotes the executable path and adds --config only when the file
				// exists, as the supervisor does when it starts the player.
				if (type == "player_autostart_on") run.SetValue("VeldenexPlayer", $"\"{Environment.ProcessPath}\"" + (File.Exists(configurationPath) ? $" --config \"{configurationPath}\"" : ""));
				else run.DeleteValue("VeldenexPlayer", false);
				return true;
			}
			SetMode(type);
			// Dropping the prefix gives the mode, so player_kiosk gives kiosk; the last argument
			// is test for one fixed origin and cloud for any other.
			PlayerConfiguration.ApplySetup(configurationPath, type["player_".Length..], configuration.ServerOrigin == "https://test-cloud.example" ? "test" : "cloud");
			return true;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException or System.Text.Json.JsonException)
		{
			// A failure answers false to the control listener instead of throwing through Invoke.
			return false;
		}
	}

	void SetMode(string type)
	{
		// Kiosk: borderless, maximized, top-most; fullscreen: borderless, maximized.
		WindowState = FormWindowState.Normal;
		TopMost = type == "player_kiosk";
		FormBorderStyle = type == "player_window" ? FormBorderStyle.Sizable : FormBorderStyle.None;
		WindowState = type == "player_window" ? FormWindowState.Normal : FormWindowState.Maximized;
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		closing.Cancel();
		// Unregistering stops a wait that has not fired yet, so a stop signal arriving later does
		// not call Close on a closed form.
		supervisedStop?.Unregister(null);
		session.Dispose();
		base.OnFormClosed(e);
	}
}
