/*
 * Tests drive the Smart Hub window end to end by running its program on one shared UI thread and
 * polling its controls. A local HttpListener answers each request from the Routes table, and tests
 * call Serve between steps to swap a page or the update manifest for a failure or a newer version.
 * Run queues the entry point on the UI thread and finds the window; Until, Click and Key then
 * reach it through Invoke, while Status, Browser, Bar and Page read its controls.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace SmartHub.Tests;

// The window reads its two addresses once, so one listener serves every test, and the tests run one at a time.
public sealed class SmartHubWindowTests
{
    private const string Home = "<p>Welcome home</p><a href=\"help\" target=\"_blank\">Help</a>";
    /// <summary>
    /// Maps a request path to the status and body sent back; replacing an entry changes the very
    /// next response, and an unknown path gets 404 with an empty body.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (int, byte[])> Routes = new();
    /// <summary>
    /// Listen runs in the static initializer, so the two environment variables are set before any
    /// window is made.
    /// </summary>
    private static readonly string Address = Listen("http://127.0.0.1:8609/");
    /// <summary>
    /// The running assembly's version, put in a manifest so that it offers nothing newer.
    /// </summary>
    private static readonly string Running = typeof(SmartHubWindow).Assembly.GetName().Version.ToString();
    // Mono's WinForms posts every await's continuation to its first UI thread, so all windows run on that one.
    private static readonly BlockingCollection<Action> UiThread = new();
    /// <summary>
    /// Set by Run, or by OpensTheAppPage; Until, Click and Key all act on it.
    /// </summary>
    private SmartHubWindow window;

    static SmartHubWindowTests()
    {
        Thread thread = new(() =>
        {
            // Runs queued actions in order, forever; being a background thread, it does not keep
            // the test host alive.
            foreach (Action action in UiThread.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        // WinForms needs a single-threaded apartment for its windows.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    [Fact]
    public async Task OpensTheAppPage()
    {
        // Made unstarted so that RunSynchronously runs it on the UI thread; the window is built
        // without Main and checked before any page arrives.
        Task<bool> opening = new(() =>
        {
            using (window = new()) return Status.Text == "Opening Smart Hub…" && Front;
        });
        UiThread.Add(opening.RunSynchronously);
        Assert.True(await opening);
        // Served only after the first window is disposed, so the program started by Run gets the
        // page.
        Serve("/app/", 200, Home);
        Run(() => Until(() => Page.Contains("Welcome home") && !Status.Visible));
    }

    [Fact]
    public void FailedPageShowsNoticeOverBrowserUntilReload()
    {
        Serve("/app/", 500, "");
        Run(() =>
        {
            Until(() => Status.Visible && Status.Text.StartsWith("Smart Hub could not connect.") && Front);
            Serve("/app/", 200, Home);
            // Key returns ProcessCmdKey's result, so true means the window took Ctrl+R.
            Assert.True(Key(Keys.Control | Keys.R));
            Until(() => Page.Contains("Welcome home") && !Status.Visible);
        });
    }

    [Fact]
    public void PopupOpensInSameViewAndKeysMoveThroughHistory()
    {
        Serve("/app/", 200, Home);
        Serve("/app/help", 200, "Help page");
        Run(() =>
        {
            Until(() => Page.Contains("Welcome home"));
            // With no earlier page, the window is expected not to take Alt+Left.
            Assert.False(Key(Keys.Alt | Keys.Left));
            window.Invoke(() =>
            {
                // Controls[0] is the stub's FlowLayoutPanel; Home holds exactly one link, so
                // Single finds it.
                LinkLabel link = Browser.Controls[0].Controls.OfType<LinkLabel>().Single();
                // OnLinkClicked is protected, so it is called by reflection; it raises
                // LinkClicked, which follows the link as a new-window request because Home's link
                // has target="_blank".
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
            });
            Until(() => Page == "Help page");
            Assert.True(Key(Keys.Alt | Keys.Left));
            Until(() => Page.Contains("Welcome home"));
            Assert.True(Key(Keys.Alt | Keys.Right));
            Until(() => Page == "Help page");
        });
    }

    [Fact]
    public void BrowserThatCannotStartShowsWhatIsRequired()
    {
        // A file where the user data folders should be: the browser's folder cannot be made under it.
        string file = Path.GetTempFileName();
        // Proves the folder cannot be made and keeps the exact message the window must show.
        IOException error = Assert.ThrowsAny<IOException>(() => Directory.CreateDirectory(Path.Combine(file, "Smart Hub", "WebView2")));
        // Mono takes the local application data folder from XDG_DATA_HOME, so the browser's folder
        // falls under the file.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", file);
        try
        {
            Run(() => Until(() => Status.Text == "Smart Hub could not start. Microsoft Edge WebView2 is required.\n\n" + error.Message));
        }
        finally
        {
            // Cleared so that later tests get a usable folder again.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
    }

    [Fact]
    public void UpdateCheckReportsEachOutcome()
    {
        Serve("/app/", 200, Home);
        Serve("/desktop-updates.json", 200, Manifest(Running, ""));
        Run(() =>
        {
            // The silent check after start clears the label when nothing is newer.
            Until(() => Bar[1].Text == "" && Bar[0].Text == "Check for updates");
            Click("Smart Hub 1.0.0 is up to date", "Check for updates");
            Serve("/desktop-updates.json", 500, "");
            // The error text after the colon varies, so only the prefix is compared.
            Click("Could not check for updates: ", "Try update check again");
            // A manifest with no windows entry is expected to read as up to date.
            Serve("/desktop-updates.json", 200, "{}");
            Click("Smart Hub 1.0.0 is up to date", "Check for updates");
            Serve("/desktop-updates.json", 200, Manifest("9.9.9", ""));
            Click("Smart Hub 9.9.9 is available", "Update and restart");
        });
    }

    [Fact]
    public void UpdateStartsTheInstallerOnlyWhenItsHashMatches()
    {
        byte[] installer = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Setup.exe"));
        // Lowercase hex with the dashes removed, so "AB-CD" becomes "abcd".
        string hash = BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", "").ToLowerInvariant();
        // Setup writes its log at its own path plus ".log", so this is where the downloaded
        // installer is expected to run from.
        string log = Path.Combine(Path.GetTempPath(), "Smart-Hub-9.9.9-Setup.exe.log");
        File.Delete(log);
        Serve("/app/", 200, Home);
        Serve("/desktop-updates.json", 200, Manifest("9.9.9", hash));
        // A body whose hash cannot match the manifest's.
        Serve("/setup.exe", 200, "not the installer");
        Run(() =>
        {
            Until(() => Bar[0].Text == "Update and restart");
            Click("Update failed: The update failed its security check.", "Try again");
            Assert.False(File.Exists(log));
            Routes["/setup.exe"] = (200, installer);
            window.Invoke(() => Bar[0].PerformClick());
            // The installer makes its log before it writes to it.
            for (int wait = 0; wait < 200 && !(window.IsDisposed && File.Exists(log) && new FileInfo(log).Length > 0); wait++) Thread.Sleep(50);
            Assert.True(window.IsDisposed);
        });
        Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS", File.ReadAllText(log));
    }

    /// <summary>
    /// With three dollar signs single braces stay literal JSON and triple braces interpolate, so
    /// version "9.9.9" yields "version":"9.9.9".
    /// </summary>
    private static string Manifest(string version, string sha256) =>
        $$$"""{"windows":{"version":"{{{version}}}","url":"{{{Address}}}setup.exe","sha256":"{{{sha256}}}"}}""";

    private static void Serve(string path, int status, string body) => Routes[path] = (status, System.Text.Encoding.UTF8.GetBytes(body));

    private static string Listen(string address)
    {
        HttpListener listener = new();
        listener.Prefixes.Add(address);
        listener.Start();
        Environment.SetEnvironmentVariable("SMARTHUB_APP_URI", address + "app/");
        Environment.SetEnvironmentVariable("SMARTHUB_UPDATE_MANIFEST_URI", address + "desktop-updates.json");
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                (int status, byte[] body) = Routes.TryGetValue(context.Request.Url.AbsolutePath, out var route) ? route : (404, []);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(body, 0, body.Length);
                // Closing the response sends it; the loop then waits for the next request.
                context.Response.Close();
            }
        });
        return address;
    }

    // Starts the program as its Main does and closes the window after the steps, unless it has exited.
    private void Run(Action steps)
    {
        Task program = new(() => typeof(SmartHubWindow).Assembly.EntryPoint.Invoke(null, null));
        UiThread.Add(program.RunSynchronously);
        // Polls up to ten seconds for the window in OpenForms to get its handle.
        for (int wait = 0; wait < 200 && window?.IsHandleCreated != true; wait++)
        {
            Thread.Sleep(50);
            window = Application.OpenForms.OfType<SmartHubWindow>().FirstOrDefault();
        }
        steps();
        // The close runs on the UI thread; the wait then checks that the program returned within
        // ten seconds.
        if (!window.IsDisposed) window.Invoke(window.Close);
        Assert.True(program.Wait(10000));
    }

    private void Until(Func<bool> condition)
    {
        // Each check of the condition runs on the UI thread through Invoke.
        for (int wait = 0; wait < 200 && !(bool)window.Invoke(condition); wait++) Thread.Sleep(50);
        // On failure the message shows the status text, the update label and the page.
        Assert.True((bool)window.Invoke(condition), (string)window.Invoke(() => $"{Status.Text}|{Bar[1].Text}|{Page}"));
    }

    private void Click(string status, string button)
    {
        window.Invoke(() => Bar[0].PerformClick());
        // Enabled is awaited too, so the next click is not lost while the button is disabled.
        Until(() => Bar[1].Text.StartsWith(status) && Bar[0].Text == button && Bar[0].Enabled);
    }

    private bool Key(Keys keys) => (bool)window.Invoke(() =>
        typeof(SmartHubWindow).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, [new Message(), keys]));

    private Label Status => window.Controls.OfType<Label>().Single();

    private WebView2 Browser => window.Controls.OfType<WebView2>().Single();

    /// <summary>
    /// A lower child index is drawn on top in WinForms, so true means the status label covers the
    /// browser.
    /// </summary>
    private bool Front => window.Controls.GetChildIndex(Status) < window.Controls.GetChildIndex(Browser);

    /// <summary>
    /// One line per label or link, in page order.
    /// </summary>
    private string Page => string.Join("\n", Browser.Controls[0].Controls.Cast<Control>().Select(control => control.Text));

    // The update bar holds the button, then the status label.
    private ToolStripItemCollection Bar => window.Controls.OfType<ToolStrip>().Single().Items;
}
