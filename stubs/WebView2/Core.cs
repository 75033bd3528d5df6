// Stand-in for the Microsoft.Web.WebView2 package, which needs Windows and the Edge WebView2
// Runtime. Only the members MainForm uses: a page is fetched by a plain HTTP GET (redirects
// followed, cookies kept in the user data folder) and shown as its title and links; no script runs.
using System.Net;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PermissionState { Default, Allow, Deny }
public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }
public class WebView2RuntimeNotFoundException : Exception { }

public sealed class CoreWebView2Environment
{
	internal string UserDataFolder { get; }
	CoreWebView2Environment(string folder) => UserDataFolder = folder;
	/// <summary>
	/// The browserExecutableFolder argument is ignored here, and this stub never throws
	/// WebView2RuntimeNotFoundException. The real CreateAsync uses that folder to pick a
	/// fixed-version runtime, and it fails when no runtime can be found.
	/// </summary>
	public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder) =>
		Task.Run(() => new CoreWebView2Environment(Directory.CreateDirectory(userDataFolder).FullName));
}

public sealed class CoreWebView2Settings
{
	/// <summary>
	/// Nothing in this stub reads these flags, so setting them changes nothing. In the real
	/// WebView2 they change the control's behaviour, and most of them default to true there rather
	/// than false.
	/// </summary>
	public bool AreDevToolsEnabled { get; set; }
	public bool AreDefaultContextMenusEnabled { get; set; }
	public bool IsStatusBarEnabled { get; set; }
	public bool IsBuiltInErrorPageEnabled { get; set; }
	public bool IsPasswordAutosaveEnabled { get; set; }
	public bool IsGeneralAutofillEnabled { get; set; }
}

public sealed class CoreWebView2Profile(Func<Task> clear)
{
	public Task ClearBrowsingDataAsync() => clear();
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs { public string Uri { get; } = uri; public bool Cancel { get; set; } }
public sealed class CoreWebView2NavigationCompletedEventArgs(bool success, CoreWebView2WebErrorStatus status) : EventArgs { public bool IsSuccess { get; } = success; public CoreWebView2WebErrorStatus WebErrorStatus { get; } = status; }
public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs { public string Uri { get; } = uri; public bool Handled { get; set; } }
public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; } = ""; public string WebMessageAsJson { get; } = ""; }
public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }

/// <summary>A link of the shown page, resolved against Source.</summary>
sealed class CoreWebView2Link(string uri, string text, bool newWindow) { public string Uri { get; } = uri; public string Text { get; } = text; public bool NewWindow { get; } = newWindow; }

public sealed class CoreWebView2
{
	readonly string cookieFile;
	readonly Action<string, List<CoreWebView2Link>> show;
	CookieContainer cookies = new();
	HttpClient http;
	int navigation;

	internal CoreWebView2(string userDataFolder, Action<string, List<CoreWebView2Link>> show)
	{
		this.show = show;
		// One line per origin with its cookie header, so that a session outlives a restart.
		cookieFile = Path.Combine(userDataFolder, "cookies.txt");
		if (File.Exists(cookieFile))
			foreach (var line in File.ReadAllLines(cookieFile).Select(x => x.Split('\t')))
				foreach (var pair in line[1].Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split(new[] { '=' }, 2)))
					cookies.Add(new Uri(line[0]), new Cookie(pair[0], pair[1]));
		http = new(new HttpClientHandler { CookieContainer = cookies });
		Profile = new(async () => { await Task.Yield(); cookies = new(); http = new(new HttpClientHandler { CookieContainer = cookies }); File.Delete(cookieFile); });
	}

	public CoreWebView2Settings Settings { get; } = new();
	public CoreWebView2Profile Profile { get; }
	public string Source { get; private set; } = "about:blank";
	public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
	public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
	public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
	public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
	// Only page script raises these, and no script runs here.
	public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived { add { } remove { } }
	public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested { add { } remove { } }

	// WebView2 answers "null" for a script whose value is undefined.
	public async Task<string> ExecuteScriptAsync(string script) { await Task.Yield(); return "null"; }

	// Returns at once; the events follow on the UI thread.
	public void Navigate(string uri) => _ = Load(uri, ++navigation);

	internal void Click(CoreWebView2Link link)
	{
		if (!link.NewWindow) { Navigate(link.Uri); return; }
		var request = new CoreWebView2NewWindowRequestedEventArgs(link.Uri);
		NewWindowRequested?.Invoke(this, request);
		if (!request.Handled) Navigate(link.Uri);
	}

	async Task Load(string uri, int id)
	{
		await Task.Yield();
		var starting = new CoreWebView2NavigationStartingEventArgs(uri);
		NavigationStarting?.Invoke(this, starting);
		// A navigation cancelled by the host, or overtaken by a newer one, leaves the page as it is.
		if (starting.Cancel || id != navigation) { Complete(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
		if (uri == "about:blank") { Show(uri, ""); Complete(true, CoreWebView2WebErrorStatus.Unknown); return; }
		try
		{
			using var response = await http.GetAsync(uri);
			var page = await response.Content.ReadAsStringAsync();
			if (id != navigation) { Complete(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
			var final = response.RequestMessage.RequestUri;
			var origin = final.GetLeftPart(UriPartial.Authority);
			File.WriteAllLines(cookieFile, (File.Exists(cookieFile) ? File.ReadAllLines(cookieFile).Where(x => !x.StartsWith(origin + "\t")) : []).Append(origin + "\t" + cookies.GetCookieHeader(final)));
			if (response.Content.Headers.ContentDisposition?.DispositionType == "attachment")
			{
				// Nothing is saved; as in WebView2, the page stays and the navigation ends aborted.
				DownloadStarting?.Invoke(this, new());
				Complete(false, CoreWebView2WebErrorStatus.OperationCanceled);
				return;
			}
			Show(final.AbsoluteUri, page);
			Complete(response.IsSuccessStatusCode, CoreWebView2WebErrorStatus.Unknown);
		}
		catch (Exception) { Complete(false, id != navigation ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.CannotConnect); }
	}

	void Complete(bool success, CoreWebView2WebErrorStatus status) => NavigationCompleted?.Invoke(this, new(success, status));

	void Show(string source, string page)
	{
		Source = source;
		string Text(string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")).Trim();
		string Attribute(string tag, string name) => WebUtility.HtmlDecode(Regex.Match(tag, $"\\b{name}\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value);
		var links = Regex.Matches(page, "<a\\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Cast<Match>()
			.Where(x => Attribute(x.Groups[1].Value, "href") != "")
			.Select(x => new CoreWebView2Link(new Uri(new Uri(source), Attribute(x.Groups[1].Value, "href")).AbsoluteUri, Text(x.Groups[2].Value), Attribute(x.Groups[1].Value, "target") == "_blank"));
		show(Text(Regex.Match(page, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value), links.ToList());
	}
}
