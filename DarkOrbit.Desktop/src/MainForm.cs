/*
 * Hosts a WebView2 browser that is held to one configured server, and starts an external projector
 * process when the page, a darkorbit-local: link or a piped URI asks for the map. Initialize sets
 * up the browser's navigation filters and injects a script that turns the launch button into a web
 * message. Messages and protocol URIs pass through LaunchPolicy to produce a target argument for
 * LaunchGame, which checks the projector's SHA-256 and probes the server before starting the
 * process. StopProjector, Logout and FormClosing share the projector field and launchEpoch, so a
 * launch still awaiting its checks is dropped once any of them runs.
 */
using DarkOrbit.Shared;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;

namespace DarkOrbit.Desktop;
public sealed class MainForm : Form
{
	readonly ClientConfig config;
	readonly LaunchPolicy policy;
	readonly string pipeName;
	readonly string? startupProtocol;
	Process? projector;
	bool launching;
	bool loggingOut;
	bool closing;
	/// <summary>
	/// StopProjector increments this, and LaunchGame captures it before its awaits: if it captured
	/// 3 and a logout raised it to 4, the launch returns without starting the process.
	/// </summary>
	int launchEpoch;
	/// <summary>
	/// Completed by the first successful navigation that lands on the server's origin, and faulted
	/// when browser setup or a navigation fails; TrySet calls let later navigations pass without
	/// throwing.
	/// </summary>
	internal TaskCompletionSource Ready { get; } = new();
	internal WebView2 Browser => web;
	internal bool MapRunning => projector is { HasExited: false };
	internal string StatusText => status.Text ?? "";
	internal bool OfflineVisible => offline.Visible && !web.Visible;
	/// <summary>
	/// An empty path resolves to the server root, because Navigate combines it with policy.Server.
	/// </summary>
	internal void Reload() => Navigate("");
	readonly WebView2 web = new() { Dock = DockStyle.Fill };
	readonly Panel offline = new() { Dock = DockStyle.Fill, Visible = false, BackColor = Color.FromArgb(5, 11, 17), Padding = new Padding(60) };
	readonly Label offlineMessage = new() { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(219, 233, 244), Font = new Font("Segoe UI", 18), AutoSize = false };
	readonly ToolStrip toolbar = new() { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8), BackColor = Color.FromArgb(20, 29, 38), ForeColor = Color.White };
	readonly ToolStripLabel status = new("Conectando...");
	readonly CancellationTokenSource pipeCancellation = new();
	public MainForm(ClientConfig config, LaunchPolicy policy, string pipeName = "", string? startupProtocol = null)
	{
		this.config = config; this.policy = policy; this.pipeName = pipeName; this.startupProtocol = startupProtocol;
		Text = "BelriRix — Central do jogo"; Width = 1320; Height = 900; MinimumSize = new Size(1000, 700);
		StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(5, 10, 15);
		AddButton("Central", () => Navigate("home"));
		AddButton("Iniciar jogo", () => Navigate("map-revolution")); AddButton("Recarregar", () => Navigate(""));
		AddButton("Tela cheia", ToggleFullscreen);
		AddButton("Configurações", Configure); AddButton("Sair da conta", async () => await Logout());
		toolbar.Items.Add(new ToolStripSeparator()); toolbar.Items.Add(status);
		// The toolbar is added last, so it is docked first and takes the top strip while the two
		// Fill controls share the remaining space.
		offline.Controls.Add(offlineMessage); Controls.Add(web); Controls.Add(offline); Controls.Add(toolbar);
		KeyPreview = true; KeyDown += (_, e) => { if (e.KeyCode == Keys.F11) { ToggleFullscreen(); e.Handled = true; } };
		// The pipe listener and the startup URI both wait for Initialize, so LaunchGame and
		// Navigate find a browser; the startup URI is checked with the server root as its source.
		Shown += async (_, _) => { await Initialize(); if (pipeName != "") _ = ListenForProtocol(); if (startupProtocol != null) await LaunchProtocol(policy.Server.AbsoluteUri, startupProtocol); };
		FormClosing += async (_, e) => {
			closing = true; pipeCancellation.Cancel(); StopProjector();
			// With RememberLogin off, the first close is cancelled so browsing data can be cleared
			// asynchronously. RememberLogin is then set in memory only, without Program.Save, so
			// the repeated Close skips this branch and the stored setting stays as it was.
			if (!config.RememberLogin && web.CoreWebView2 is not null) { e.Cancel = true; try { await web.CoreWebView2.Profile.ClearBrowsingDataAsync(); } catch (Exception ex) { Program.Log(ex); } config.RememberLogin = true; Close(); }
		};
	}

	void AddButton(string title, Action action)
	{
		var button = new ToolStripButton(title);
		button.Click += (_, _) => action();
		toolbar.Items.Add(button);
	}

	async Task Initialize()
	{
		try {
			// The browser profile, with its cookies and cache, lives under DataRoot, so each data
			// root keeps its own login.
			var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataRoot, "webview"));
			await web.EnsureCoreWebView2Async(environment);
			var core = web.CoreWebView2;
			core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false;
			core.Settings.IsStatusBarEnabled = false; core.Settings.IsBuiltInErrorPageEnabled = false;
			core.Settings.IsPasswordAutosaveEnabled = false; core.Settings.IsGeneralAutofillEnabled = false;
			core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
			core.DownloadStarting += (_, e) => { e.Cancel = true; status.Text = "Downloads não são necessários dentro do jogo."; };
			// The logout check runs before the cancelling checks, so a page navigating to
			// /api/logout closes the map. darkorbit-local: URIs are cancelled and checked against
			// the current page, and any other origin is cancelled and offered to the system
			// browser.
			core.NavigationStarting += (_, e) => {
				if (e.Uri == "about:blank")
				{
					return;
				}
				// TrimEnd lets both "/api/logout" and "/api/logout/" match.
				if (policy.SameOrigin(e.Uri) && new Uri(e.Uri).AbsolutePath.TrimEnd('/') == "/api/logout")
				{
					StopProjector();
				}
				if (e.Uri.StartsWith("darkorbit-local:", StringComparison.OrdinalIgnoreCase))
				{
					e.Cancel = true;
					_ = LaunchProtocol(core.Source, e.Uri);
					return;
				}

				if (!policy.SameOrigin(e.Uri))
				{
					e.Cancel = true;
					ExternalLink(e.Uri);
				}
			};
			// No popup window is ever created: Handled suppresses it, and the target is routed the
			// same way as a navigation.
			core.NewWindowRequested += (_, e) => {
				e.Handled = true;
				if (e.Uri.StartsWith("darkorbit-local:", StringComparison.OrdinalIgnoreCase))
				{
					_ = LaunchProtocol(core.Source, e.Uri);
				}
				else if (policy.SameOrigin(e.Uri))
				{
					core.Navigate(e.Uri);
				}
				else
				{
					ExternalLink(e.Uri);
				}
			};
			// The sender's origin goes to policy.FromMessage along with the JSON, and any
			// rejection ends as a status message rather than an unhandled exception.
			core.WebMessageReceived += async (_, e) => { try { await LaunchGame(policy.FromMessage(e.Source, e.WebMessageAsJson)); } catch (Exception ex) { Program.Log(ex); status.Text = "Comando de abertura recusado."; } };
			core.NavigationCompleted += async (_, e) => {
				// A cancelled navigation, as when another Navigate supersedes it, is ignored. Any
				// other failure faults Ready and shows the offline panel through BeginInvoke.
				if (!e.IsSuccess) { if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return; Ready.TrySetException(new IOException("Initial navigation failed.")); BeginInvoke(new Action(() => { if (!IsDisposed) ShowOffline(); })); return; }
                // Pages outside the server's origin neither complete Ready nor receive the script.
                if (!policy.SameOrigin(core.Source))
					return;
				status.Text = "Central pronta"; Ready.TrySetResult();
				// The script runs only in the top frame and only when the WebView bridge exists.
				// It reads the target from #flash-url, rewires #projector-launch to post it, hides
				// .manual and .notice, removes the field, then posts once right away, so opening
				// such a page starts the map.
				await core.ExecuteScriptAsync("(() => {\r\n  if (window !== window.top || !window.chrome?.webview) return;\r\n  const button = document.querySelector('#projector-launch');\r\n  const field = document.querySelector('#flash-url');\r\n  if (!button || !field) return;\r\n  const target = field.value;\r\n  button.removeAttribute('href');\r\n  button.style.cursor = 'pointer';\r\n  button.onclick = e => { e.preventDefault(); window.chrome.webview.postMessage({type:'launch-game',target}); };\r\n  document.querySelectorAll('.manual,.notice').forEach(e => e.style.display='none');\r\n  field.remove();\r\n  window.chrome.webview.postMessage({type:'launch-game',target});\r\n})();");
			};
			Navigate("");
		} catch (WebView2RuntimeNotFoundException ex) { Program.Log(ex); ShowOffline("Instale o Microsoft Edge WebView2 Runtime e abra o DarkOrbit novamente."); }
		catch (Exception ex) { Program.Log(ex); Ready.TrySetException(ex); ShowOffline("Não foi possível iniciar o navegador interno. Use Reparar nas configurações."); }
	}

	/// <summary>
	/// Catches every failure, so callers that discard the task leave no unobserved exception.
	/// </summary>
	async Task LaunchProtocol(string source, string uri)
	{
		try
		{
			await LaunchGame(policy.FromProtocol(source, uri));
		}
		catch (Exception ex)
		{
			Program.Log(ex);
			status.Text = "Comando de abertura recusado.";
		}
	}

	/// <summary>
	/// Serves one pipe instance at a time, limited to the current user, and reads one line per
	/// connection. Lines of 1 to 16384 characters are marshalled to the UI thread. After other
	/// errors it waits 300 ms so a failing pipe does not spin, and it stops when FormClosing
	/// cancels the token.
	/// </summary>
	async Task ListenForProtocol()
	{
		while (!pipeCancellation.IsCancellationRequested)
		{
			try
			{
				using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
				await pipe.WaitForConnectionAsync(pipeCancellation.Token);
				// leaveOpen is true; the pipe is disposed by its own using.
				using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, false, 4096, true);
				var uri = await reader.ReadLineAsync(pipeCancellation.Token);
				if (uri is { Length: > 0 and <= 16384 })
					BeginInvoke(new Action(() => _ = LaunchProtocol(policy.Server.AbsoluteUri, uri)));
			}
			catch (OperationCanceledException) { break; }
			catch (Exception ex) { Program.Log(ex); if (!pipeCancellation.IsCancellationRequested) await Task.Delay(300); }
		}
	}

	async Task LaunchGame(string target)
	{
		// launching blocks a second concurrent launch, and a running map blocks a new one.
		if (launching) return;
		if (projector is { HasExited: false }) { status.Text = "O mapa já está aberto."; return; }
		launching = true; var epoch = launchEpoch;
		try
		{
			var bundled = Path.Combine(AppContext.BaseDirectory, "runtime", "flashplayer.exe");
			// A configured path takes precedence over the projector bundled under runtime.
			var path = config.ProjectorPath != "" ? config.ProjectorPath : bundled;
			// When the file is missing the user picks one, and SelectProjector stores its path and
			// hash before it is used.
			if (!File.Exists(path)) { if (!SelectProjector(this)) { status.Text = "Selecione um Flash Projector para abrir o mapa."; return; } path = config.ProjectorPath; }
			using var file = File.OpenRead(path);
			var actual = Convert.ToHexString(await SHA256.HashDataAsync(file));
			// The hash must match the stored one; an empty stored hash rejects every projector,
			// including the bundled one.
			if (config.ProjectorSha256 == "" || !actual.Equals(config.ProjectorSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Projector modificado.");
			// Redirects are disabled, so the HEAD probe counts only if policy.Server itself
			// answers with a 2xx status and the shockwave-flash media type.
			using var handler = new HttpClientHandler { AllowAutoRedirect = false };
			using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
			using var check = await http.SendAsync(new(HttpMethod.Head, new Uri(policy.Server, "spacemap/preloader.swf")));
			if (!check.IsSuccessStatusCode || check.Content.Headers.ContentType?.MediaType != "application/x-shockwave-flash") throw new InvalidOperationException("Servidor do mapa indisponível.");
			// Re-checked after the awaits: a StopProjector call or a closing form in the meantime
			// cancels the launch.
			if (epoch != launchEpoch || IsDisposed || Disposing) return;
			// The previous map has exited by now (checked on entry); its process object is released
			// and cleared first, so a failed start leaves no disposed process behind.
			projector?.Dispose(); projector = null;
			// The target is passed as the raw argument string, and the projector runs from its own
			// folder.
			projector = Process.Start(new ProcessStartInfo(path) { Arguments = target, UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path)! }) ?? throw new InvalidOperationException();
			// Exited fires off the UI thread. The flags are checked before BeginInvoke and again
			// inside it, because a logout or close may begin in between; otherwise the form
			// returns to home.
			projector.EnableRaisingEvents = true; projector.Exited += (_, _) => { if (!IsDisposed && IsHandleCreated && !loggingOut && !closing) BeginInvoke(new Action(() => { if (IsDisposed || loggingOut || closing) return; status.Text = "Mapa fechado. Central pronta."; Activate(); Navigate("home"); })); };
			status.Text = "Mapa aberto — feche a janela do mapa para voltar";
		}
		catch (Exception ex) { Program.Log(ex); MessageBox.Show(this, "Não foi possível abrir o mapa. Verifique o servidor e selecione novamente o Projector em Configurações.", "DarkOrbit"); }
		finally { launching = false; }
	}
	/// <summary>
	/// The epoch is raised even when no process runs, which also cancels pending launches. A
	/// running map is asked to close, then killed after 1.5 s, and the field is always disposed and
	/// cleared.
	/// </summary>
	internal void StopProjector()
	{
		launchEpoch++;
		try
		{
			if (projector is { HasExited: false })
			{
				projector.CloseMainWindow();
				if (!projector.WaitForExit(1500))
					projector.Kill();
			}
		}
		catch (Exception ex)
		{
			Program.Log(ex);
		}
		finally
		{
			projector?.Dispose();
			projector = null;
		}
	}

	/// <summary>
	/// loggingOut blocks re-entry and silences the projector's Exited handler. The logout request
	/// is made by a fetch inside the page, so it carries the page's cookies, and a fetch does not
	/// raise NavigationStarting, so StopProjector is called directly.
	/// </summary>
	internal async Task Logout()
	{
		if (loggingOut) return;
		loggingOut = true;
		try
		{
			StopProjector();
			if (web.CoreWebView2 is null) return;
			if (policy.SameOrigin(web.CoreWebView2.Source))
			{
				await web.CoreWebView2.ExecuteScriptAsync("window.__desktopLogoutDone=false; fetch('/api/logout').finally(()=>window.__desktopLogoutDone=true);");
				// Polls up to 40 times at 100 ms, about 4 s, then continues whether or not the
				// fetch settled.
				for (var attempt = 0; attempt < 40; attempt++)
				{
					// ExecuteScriptAsync returns JSON, so a true result arrives as the text
					// "true".
					if (await web.CoreWebView2.ExecuteScriptAsync("window.__desktopLogoutDone===true") == "true") break;
					await Task.Delay(100);
				}
			}
			await web.CoreWebView2.Profile.ClearBrowsingDataAsync();
			var finished = new TaskCompletionSource();
			EventHandler<CoreWebView2NavigationCompletedEventArgs>? handler = null;
			// Failed navigations are ignored, so only a successful reload completes the wait;
			// after 20 s WaitAsync throws a TimeoutException, which the catch below turns into a
			// status message.
			handler = (_, e) => { if (!e.IsSuccess) return; web.CoreWebView2.NavigationCompleted -= handler!; finished.TrySetResult(); };
			web.CoreWebView2.NavigationCompleted += handler;
			Navigate("");
			try { await finished.Task.WaitAsync(TimeSpan.FromSeconds(20)); }
			finally { web.CoreWebView2.NavigationCompleted -= handler; }
		}
		catch (Exception ex)
		{
			Program.Log(ex);
			status.Text = "Sessão encerrada. Use Recarregar para conectar.";
		}
		finally
		{
			loggingOut = false;
		}
	}

	void Navigate(string path) { if (web.CoreWebView2 is null) return; offline.Visible = false; web.Visible = true; web.CoreWebView2.Navigate(new Uri(policy.Server, path).AbsoluteUri); }
	/// <summary>
	/// A borderless window is always maximized, and a sizable one is restored to normal.
	/// </summary>
	void ToggleFullscreen() { FormBorderStyle = FormBorderStyle == FormBorderStyle.None ? FormBorderStyle.Sizable : FormBorderStyle.None; WindowState = FormBorderStyle == FormBorderStyle.None ? FormWindowState.Maximized : FormWindowState.Normal; }
	void ExternalLink(string value)
	{
		// Only absolute http or https links without user info are considered.
		if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo != "")
			return;
		// The prompt shows only scheme and host, and the opened address drops query and fragment.
		if (MessageBox.Show(this, "Abrir um link externo no navegador?\n\n" + uri.GetLeftPart(UriPartial.Authority), "Link externo", MessageBoxButtons.YesNo) == DialogResult.Yes)
			Process.Start(new ProcessStartInfo(uri.GetLeftPart(UriPartial.Path)) { UseShellExecute = true });
	}

	bool SelectProjector(IWin32Window owner)
	{
		using var dialog = new OpenFileDialog { Filter = "Flash Projector (*.exe)|*.exe", Title = "Selecione seu Flash Player Projector para abrir o jogo" };
		if (dialog.ShowDialog(owner) != DialogResult.OK)
			return false;
		// The hash is taken when the file is chosen, so a later change to the file fails the check
		// in LaunchGame.
		config.ProjectorPath = dialog.FileName; config.ProjectorSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dialog.FileName))); Program.Save(config);
		return true;
	}

	void ShowOffline(string message = "Não conseguimos conectar ao servidor. Verifique sua conexão com a internet e use Recarregar.")
	{
		status.Text = "Servidor indisponível";
		offlineMessage.Text = "BelriRix\n\n" + message + "\n\nServidor: " + policy.Server.AbsoluteUri + "\n\nUse Recarregar ou Configurações na barra superior.";
		web.Visible = false; offline.Visible = true;
	}

	void Configure()
	{
		using var dialog = new Form { Text = "Configurações — BelriRix 0.2.1", Width = 620, Height = 330, StartPosition=FormStartPosition.CenterParent };
		var server = new TextBox { Text = config.Server, Left = 20, Top = 45, Width = 560 };
		var remember = new CheckBox { Text = "Lembrar login neste computador", Checked = config.RememberLogin, Left = 20, Top = 85, Width = 400 };
		var select = new Button { Text = "Selecionar Flash Projector", Left = 20, Top = 125, Width = 240 };
		select.Click += (_, _) => { if (SelectProjector(dialog)) select.Text = "Projector selecionado"; };
		var repair = new Button { Text = "Reparar cache", Left = 280, Top = 125, Width = 150 };
		// Clears browsing data, reloads the server root and closes the dialog.
		repair.Click += async (_, _) => { StopProjector(); if (web.CoreWebView2 is not null) await web.CoreWebView2.Profile.ClearBrowsingDataAsync(); Navigate(""); dialog.Close(); };
		var save = new Button { Text = "Salvar", Left = 20, Top = 210, Width = 130 };
		// Browsing data is cleared only when the normalized server changed. The restart builds a
		// new LaunchPolicy from the saved address, and any failure, including a failed save, shows
		// the invalid address message.
		save.Click += async (_, _) => { try { var url = LaunchPolicy.ValidateServer(new(server.Text.Trim())).AbsoluteUri; if (config.Server != url) { StopProjector(); if (web.CoreWebView2 is not null) await web.CoreWebView2.Profile.ClearBrowsingDataAsync(); } config.Server = url; config.RememberLogin = remember.Checked; Program.Save(config); dialog.Close(); Application.Restart(); } catch { MessageBox.Show(dialog, "Use um endereço como https://servidor.example/", "Endereço inválido"); } };
		dialog.Controls.AddRange([new Label { Text = "Servidor BelriRix", Left = 20, Top = 20, Width = 500 }, server, remember, select, repair, save]);
		dialog.ShowDialog(this);
	}
}
