/*
 * Drives a real MainForm end to end on one shared UI thread. Each test starts a GameServer on a
 * free loopback port and hands MainForm a config that points at that server and at the
 * flashplayer.exe beside the tests, with that file's SHA-256. The test thread then posts toolbar
 * clicks, link clicks and dialog button presses to the form. It polls the form's status text, its
 * page text and its projector field until the expected state appears or about twenty seconds pass.
 */
using DarkOrbit.Desktop;
using DarkOrbit.Shared;
using DarkOrbit.Stubs;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;

namespace DarkOrbit.Tests;

// MainForm as Program creates it, against the server stand-in and with the projector stand-in; the
// browser is the WebView2 stand-in.
public sealed class ClientTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own port, its own server
    /// and its own in-memory sessions. Dispose closes that test's listener.
    /// </summary>
    readonly string server = FreeOrigin();
    readonly HttpListener listener;
    public ClientTests() => listener = GameServer.Start(server);
    public void Dispose() => listener.Close();

    /// <summary>
    /// Binding to port 0 lets the system choose a free port. The port is read back and released so
    /// that GameServer can bind it. The unreachable-server test also uses this to get an address
    /// where nothing listens yet.
    /// </summary>
    static string FreeOrigin()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    ClientConfig Config(string? origin = null)
    {
        var projector = Path.Combine(AppContext.BaseDirectory, "flashplayer.exe");
        // The hash is written as uppercase hex with the dashes removed: bytes AB 01 give "AB-01",
        // which becomes "AB01". The projector test sets "00" to make this check fail.
        return new() { ConfigVersion = 1, Server = origin ?? server, ProjectorPath = projector, ProjectorSha256 = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(projector))).Replace("-", "") };
    }

    sealed class Client : IDisposable
    {
        // Mono's Windows Forms posts every await continuation through one control made on the
        // first UI thread, so all forms of the tests live on that one thread.
        static readonly Control Ui = StartUi();
        public readonly MainForm Form;

        /// <summary>
        /// CreateControl forces a window handle, so Invoke and BeginInvoke on this control work
        /// from other threads. The event makes sure Ui is set before any client uses it.
        /// Application.Run then pumps that thread's messages forever. Because the thread is a
        /// background thread, it does not keep the test process alive.
        /// </summary>
        static Control StartUi()
        {
            Control? ui = null;
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() => { ui = new Control(); ui.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return ui!;
        }

        /// <summary>
        /// The form is built and shown on the UI thread. The constructor returns only after Shown
        /// fires, so every test starts with the form already displayed.
        /// </summary>
        public Client(ClientConfig config, string pipeName = "")
        {
            using var shown = new ManualResetEventSlim();
            Form = (MainForm)Ui.Invoke(new Func<MainForm>(() => new MainForm(config, new LaunchPolicy(new Uri(config.Server)), pipeName)));
            Ui.Invoke(new Action(() => { Form.Shown += (_, _) => shown.Set(); Form.Show(); }));
            shown.Wait();
        }

        /// <summary>
        /// Runs the function on the form's thread and returns its value. This is how tests read
        /// form state without touching controls across threads.
        /// </summary>
        public T Do<T>(Func<T> action) => (T)Form.Invoke(action);
        public void Until(Func<bool> condition)
        {
            // Checks up to 200 times, sleeping 100 ms after each miss, which makes about 20
            // seconds. On timeout the exception message carries the status text and the page text,
            // to show where the client stopped.
            for (var i = 0; i < 200; i++, Thread.Sleep(100))
                if (Do(condition)) return;
            throw new TimeoutException(Do(() => Form.StatusText) + " | " + Page);
        }
        /// <summary>
        /// Walks the tree depth first, putting each child ahead of its own descendants.
        /// </summary>
        static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
        public string Page => Do(() => string.Join("\n", All(Form.Browser).Select(x => x.Text)));
        public string Session => Page.Split('\n').Single(x => x.Contains("sessionID"));
        // As a user clicks a toolbar button or a link of the page.
        public void Toolbar(string text) => Form.BeginInvoke(new Action(() => Form.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(x => x.Text == text).PerformClick()));
        public void Press(Form dialog, string text) => Form.BeginInvoke(new Action(() => dialog.Controls.OfType<Button>().Single(x => x.Text == text).PerformClick()));
        public void Click(string text) => Form.BeginInvoke(new Action(() => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(All(Form.Browser).OfType<LinkLabel>().Single(x => x.Text == text), [new LinkLabelLinkClickedEventArgs(null)])));
        public Form Find(string title)
        {
            Form? found = null;
            // The match is on the start of the title, so a box whose title adds text after the
            // name is still found. A form that never opens fails through Until's timeout.
            Until(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text.StartsWith(title))) != null);
            return found!;
        }
        // Waits for the modal box with this title and closes it, as a user answering No would.
        public void CloseBox(string title) { var box = Find(title); Do(() => { box.Close(); return 0; }); }
        /// <summary>
        /// Reads MainForm's private field named projector by reflection, so renaming that field
        /// breaks these tests. The value is null while no projector has been started.
        /// </summary>
        public Process? Projector => Do(() => (Process?)typeof(MainForm).GetField("projector", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form));
        /// <summary>
        /// Both conditions are needed: the status text alone could still belong to the previous
        /// page.
        /// </summary>
        public void Central() => Until(() => Form.StatusText == "Central pronta" && Page.Contains("Central —"));

        public void Dispose()
        {
            Ui.Invoke(new Action(Form.Close));
            // Waits up to about 20 seconds for the form to be disposed, so the next test's form
            // does not overlap it on the shared UI thread. A timeout here throws nothing.
            for (var i = 0; i < 200 && !(bool)Ui.Invoke(new Func<bool>(() => Form.IsDisposed)); i++) Thread.Sleep(100);
        }
    }

    [Fact]
    public void CentralLoadsAndToolbarNavigates()
    {
        using var client = new Client(Config());
        client.Central();
        // Ready is a TaskCompletionSource-style handle. It is already complete once the central
        // has loaded.
        Assert.True(client.Form.Ready.Task.IsCompleted);
        client.Toolbar("Iniciar jogo");
        client.Until(() => client.Page.Contains("Abrir o mapa"));
        client.Toolbar("Central");
        client.Central();
    }

    [Fact]
    public void UnreachableServerShowsOfflinePanelAndReloadRecovers()
    {
        // Nothing listens on this origin until late starts, so the first load fails to connect.
        // Reload then reaches the newly started server.
        var origin = FreeOrigin();
        using var client = new Client(Config(origin));
        client.Until(() => client.Form.OfflineVisible && client.Form.StatusText == "Servidor indisponível");
        using var late = GameServer.Start(origin);
        client.Toolbar("Recarregar");
        client.Central();
        Assert.False(client.Form.OfflineVisible);
    }

    [Fact]
    public void LaunchLinkOnMapPageStartsProjectorOnceAndItsExitReturnsToCentral()
    {
        using var client = new Client(Config());
        client.Central();
        client.Toolbar("Iniciar jogo");
        client.Until(() => client.Page.Contains("Abrir o mapa"));
        client.Click("Abrir o mapa");
        client.Until(() => client.Form.MapRunning);
        // The address is rebuilt by LaunchPolicy.Compact, which puts lang=en first, ahead of the
        // userID and sessionID taken from the page link.
        Assert.StartsWith(server + "spacemap/preloader.swf?lang=en&userID=", client.Projector!.StartInfo.Arguments);
        Assert.Equal("Mapa aberto — feche a janela do mapa para voltar", client.Form.StatusText);
        // A second launch while the map runs only changes the status text.
        client.Click("Abrir o mapa");
        client.Until(() => client.Form.StatusText == "O mapa já está aberto.");
        // Closing the window ends the projector process. The form must then notice the exit and
        // load the central again.
        client.Projector!.CloseMainWindow();
        client.Until(() => !client.Form.MapRunning && client.Page.Contains("Central —"));
        client.Toolbar("Iniciar jogo");
        client.Until(() => client.Page.Contains("Abrir o mapa"));
        client.Click("Abrir o mapa");
        client.Until(() => client.Form.MapRunning);
        var id = client.Projector!.Id;
        client.Do(() => { client.Form.StopProjector(); return 0; });
        // GetProcessById throws ArgumentException for a process that no longer runs. This shows
        // StopProjector had ended the process by the time it returned.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(id));
    }

    [Fact]
    public void ProjectorWithAnotherHashIsNotStarted()
    {
        var config = Config();
        // "00" cannot equal the hex SHA-256 of any file, so the launch must stop at the box titled
        // DarkOrbit.
        config.ProjectorSha256 = "00";
        using var client = new Client(config);
        client.Central();
        client.Toolbar("Iniciar jogo");
        client.Until(() => client.Page.Contains("Abrir o mapa"));
        client.Click("Abrir o mapa");
        client.CloseBox("DarkOrbit");
        Assert.False(client.Form.MapRunning);
    }

    [Fact]
    public void LinkHandedOverThePipeLaunches()
    {
        var pipe = "darkorbit-test-" + Guid.NewGuid().ToString("N");
        using var client = new Client(Config(), pipe);
        client.Central();
        var target = server + "spacemap/preloader.swf?userID=7&sessionID=abcdefghijklmnop1234";
        // The target has no lang parameter. The client still launches because it rebuilds the
        // address before starting the projector.
        Assert.True(Program.ForwardProtocol(pipe, "darkorbit-local://launch?target=" + Uri.EscapeDataString(target)));
        client.Until(() => client.Form.MapRunning);
        client.Do(() => { client.Form.StopProjector(); return 0; });
    }

    [Fact]
    public void ForeignLinksAreCancelledPopupsStayInTheViewAndDownloadsAreRefused()
    {
        using var client = new Client(Config());
        client.Central();
        // Each external link, in the same view or with target _blank, is expected to raise a box
        // titled "Link externo"; closing the box declines it. The download link gets a
        // Content-Disposition attachment from the server, which the stub reports through
        // DownloadStarting.
        client.Click("Fórum (site externo)");
        client.CloseBox("Link externo");
        client.Click("Notícias em nova janela (site externo)");
        client.CloseBox("Link externo");
        client.Click("Baixar o cliente");
        client.Until(() => client.Form.StatusText == "Downloads não são necessários dentro do jogo.");
        Assert.StartsWith(server, client.Do(() => client.Form.Browser.CoreWebView2.Source));
        client.Toolbar("Iniciar jogo");
        client.Until(() => client.Page.Contains("Abrir o mapa"));
        client.Click("Central");
        client.Central();
        // No window stays open besides the main form: neither the declined boxes nor any popup.
        Assert.Single(Application.OpenForms.Cast<Form>());
    }

    [Fact]
    public async Task LogoutAndClosingWithoutRememberLoginStartANewSession()
    {
        var config = Config();
        config.RememberLogin = false;
        string before;
        using (var client = new Client(config))
        {
            client.Central();
            before = client.Session;
            // Logout returns a Task. Do hands that Task back from the UI thread and the test
            // awaits it here.
            await client.Do(() => client.Form.Logout());
            client.Central();
            // Arguments are evaluated left to right, so the first one is the old session. before
            // then holds the new session for the check after the restart.
            Assert.NotEqual(before, before = client.Session);
        }
        // This client's form was closed with RememberLogin false. Even though the new client
        // remembers logins, it must not find the old session.
        using var again = new Client(Config());
        again.Central();
        Assert.NotEqual(before, again.Session);
    }

    [Fact]
    public void FullScreenSwitchesBorderAndState()
    {
        using var client = new Client(Config());
        // Without a window manager, as under xvfb-run, Mono reports WindowState as Normal, so
        // only the border is checked.
        client.Toolbar("Tela cheia");
        Assert.Equal(FormBorderStyle.None, client.Do(() => client.Form.FormBorderStyle));
        client.Toolbar("Tela cheia");
        Assert.Equal(FormBorderStyle.Sizable, client.Do(() => client.Form.FormBorderStyle));
    }

    [Fact]
    public void SettingsRefuseABadServerAndRepairStartsANewSession()
    {
        var config = Config();
        using var client = new Client(config);
        client.Central();
        var before = client.Session;
        client.Toolbar("Configurações");
        var dialog = client.Find("Configurações");
        // A server address with a path is not a bare origin, so Salvar must raise the "Endereço
        // inválido" box.
        client.Do(() => dialog.Controls.OfType<TextBox>().Single().Text = server + "path");
        client.Press(dialog, "Salvar");
        client.CloseBox("Endereço inválido");
        // config is the same object the form received, so this shows the refused address was never
        // written into it.
        Assert.Equal(server, config.Server);
        client.Press(dialog, "Reparar cache");
        // Reparar cache must close the dialog and reload with a session different from before.
        client.Until(() => dialog.IsDisposed && client.Page.Contains("sessionID") && !client.Page.Contains(before));
    }
}
