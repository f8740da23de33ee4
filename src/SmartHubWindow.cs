/*
 * Hosts a web app in a WebView2 browser inside a WinForms window and can replace the desktop app
 * from a JSON update manifest. When the window first appears, the browser is set up, and only
 * after that does a silent update check run. The toolbar button then runs manual checks. Once a
 * newer Windows release is found, the button downloads it, compares its SHA-256 digest with the
 * manifest's, starts the installer and exits. One full-window label serves as the startup screen,
 * the connection-error overlay and the report of a browser start failure.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SmartHub;

internal sealed class SmartHubWindow : Form
{
    /// <summary>
    /// Read once, when the type is first used; a value that is not an absolute URI makes the Uri
    /// constructor throw there.
    /// </summary>
    private static readonly Uri SmartHubUri = new(Environment.GetEnvironmentVariable("SMARTHUB_APP_URI") ?? "https://app.smarthub.example/");
    private static readonly Uri UpdateManifestUri = new(Environment.GetEnvironmentVariable("SMARTHUB_UPDATE_MANIFEST_URI") ?? "https://updates.smarthub.example/desktop-updates.json");
    /// <summary>
    /// One client is shared by the manifest request and the installer download.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(5),
    };

    private readonly WebView2 webView;
    private readonly ToolStrip updateBar;
    private readonly ToolStripLabel updateStatus;
    private readonly ToolStripButton updateButton;
    private readonly Label status;
    /// <summary>
    /// Remembers the install lambda attached to the button so a later find can detach it; null
    /// until a newer release is first found.
    /// </summary>
    private EventHandler? installHandler;

    public SmartHubWindow()
    {
        webView = new WebView2
        {
            Dock = DockStyle.Fill,
        };

        updateBar = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
        };

        updateStatus = new ToolStripLabel("Smart Hub is up to date")
        {
            Alignment = ToolStripItemAlignment.Right,
        };

        updateButton = new ToolStripButton("Check for updates")
        {
            Alignment = ToolStripItemAlignment.Right,
        };

        status = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Opening Smart Hub…",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 12),
            ForeColor = Color.FromArgb(220, 212, 230),
            BackColor = Color.FromArgb(33, 29, 41),
        };

        Text = "Smart Hub";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(760, 540);
        Size = new Size(1280, 820);
        BackColor = Color.FromArgb(33, 29, 41);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // The control added first is on top, so the startup label covers the browser until it has a page.
        Controls.Add(status);
        Controls.Add(webView);
        updateBar.BackColor = Color.FromArgb(41, 35, 51);
        updateBar.ForeColor = Color.White;
        updateBar.Items.Add(updateButton);
        updateBar.Items.Add(updateStatus);
        Controls.Add(updateBar);
        updateBar.BringToFront();
        updateButton.Click += CheckForUpdatesClick;

        // Browser setup is awaited before the silent check, which passes false so the status text
        // stays empty unless an update turns up.
        Shown += async (_, _) =>
        {
            await InitializeBrowserAsync();
            await CheckForUpdatesAsync(showCurrentStatus: false);
        };
    }

    private async Task CheckForUpdatesAsync(bool showCurrentStatus)
    {
        // Disabling the button stops overlapping checks; the finally block re-enables it on every
        // path.
        updateButton.Enabled = false;
        updateButton.Text = "Checking…";

        try
        {
            // The appended Unix-seconds parameter gives each request a different URL.
            DesktopUpdateManifest? manifest =
                await Http.GetFromJsonAsync<DesktopUpdateManifest>(
                    new Uri($"{UpdateManifestUri}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"));
            DesktopRelease? release = manifest?.Windows;
            // An assembly without a version counts as 0.0, so any parseable offered version is
            // newer.
            Version current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);

            if (release is null || !Version.TryParse(release.Version, out Version? offered) || offered <= current)
            {
                // A silent check clears the label instead of reporting that nothing was found.
                updateStatus.Text = showCurrentStatus ? $"Smart Hub {current.ToString(3)} is up to date" : string.Empty;
                updateButton.Text = "Check for updates";
                return;
            }

            updateStatus.Text = $"Smart Hub {release.Version} is available";
            updateButton.Text = "Update and restart";
            updateButton.Enabled = true;
            // The check handler is swapped for the install handler, so later clicks download this
            // release instead of checking again; a second find replaces the install handler.
            updateButton.Click -= CheckForUpdatesClick;
            updateButton.Click -= installHandler;
            // The lambda captures this release, so a click installs the version that was shown.
            updateButton.Click += installHandler = async (_, _) => await DownloadAndInstallAsync(release);
        }
        catch (Exception error)
        {
            // Only a manual check shows the error text; a silent one leaves the label empty.
            updateStatus.Text = showCurrentStatus ? $"Could not check for updates: {error.Message}" : string.Empty;
            updateButton.Text = "Try update check again";
        }
        finally
        {
            updateButton.Enabled = true;
        }
    }

    /// <summary>
    /// async void matches the event signature; CheckForUpdatesAsync catches its own exceptions.
    /// </summary>
    private async void CheckForUpdatesClick(object? sender, EventArgs eventArgs)
    {
        await CheckForUpdatesAsync(showCurrentStatus: true);
    }

    private async Task DownloadAndInstallAsync(DesktopRelease release)
    {
        updateButton.Enabled = false;
        updateButton.Text = "Downloading…";
        // Naming the file by version means a retry of the same release overwrites the earlier
        // download, since File.Create truncates it.
        string installerPath = Path.Combine(Path.GetTempPath(), $"Smart-Hub-{release.Version}-Setup.exe");

        try
        {
            // The write handle closes at the end of this block, before the file is reopened for
            // hashing and run.
            using (FileStream output = File.Create(installerPath))
            using (Stream input = await Http.GetStreamAsync(release.Url))
            {
                await input.CopyToAsync(output);
            }

            using FileStream installer = File.OpenRead(installerPath);
            // Convert.ToHexString yields uppercase hex, so the comparison ignores case to accept a
            // lowercase digest.
            string hash = Convert.ToHexString(await SHA256.HashDataAsync(installer));
            if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Thrown so the catch below reports the message and offers a retry.
                throw new InvalidDataException("The update failed its security check.");
            }

            // The switches ask the installer to run without UI or message boxes, skip a reboot,
            // and close and then restart the running app.
            Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
                UseShellExecute = true,
            });
            // Exiting right after launch leaves the installer running on its own.
            Application.Exit();
        }
        catch (Exception error)
        {
            updateStatus.Text = $"Update failed: {error.Message}";
            updateButton.Text = "Try again";
            updateButton.Enabled = true;
        }
    }

    private async Task InitializeBrowserAsync()
    {
        try
        {
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Smart Hub",
                "WebView2");
            // With a null browser folder the installed WebView2 runtime is used; if none is found
            // this throws and the catch shows the requirement notice.
            CoreWebView2Environment environment =
                await CoreWebView2Environment.CreateAsync(null, userDataFolder);

            await webView.EnsureCoreWebView2Async(environment);
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Links that ask for a new window open in this same view instead.
            webView.CoreWebView2.NewWindowRequested += (_, eventArgs) =>
            {
                eventArgs.Handled = true;
                webView.CoreWebView2.Navigate(eventArgs.Uri);
            };
            // After a browser process failure, the reload is queued onto the UI thread through
            // BeginInvoke.
            webView.CoreWebView2.ProcessFailed += (_, _) => BeginInvoke(webView.Reload);
            webView.NavigationCompleted += (_, eventArgs) =>
            {
                // The overlay label is raised over the browser and shows only while the last navigation failed.
                status.BringToFront();
                status.Visible = !eventArgs.IsSuccess;
                status.Text = eventArgs.IsSuccess
                    ? string.Empty
                    : "Smart Hub could not connect. Check your internet connection and press Ctrl+R to retry.";
            };

            // Setting Source starts navigation; raising the browser hides the startup label until
            // NavigationCompleted decides whether to show it.
            webView.Source = SmartHubUri;
            webView.BringToFront();
        }
        catch (Exception error)
        {
            status.Text =
                "Smart Hub could not start. Microsoft Edge WebView2 is required.\n\n" +
                error.Message;
            status.BringToFront();
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // keyData carries the modifiers, so only exact Ctrl+R matches, not Ctrl+Shift+R; the
        // Alt+arrow cases act only when history allows and otherwise fall through to the base
        // handler.
        if (keyData == (Keys.Control | Keys.R))
        {
            webView.Reload();
            return true;
        }
        if (keyData == (Keys.Alt | Keys.Left) && webView.CanGoBack)
        {
            webView.GoBack();
            return true;
        }
        if (keyData == (Keys.Alt | Keys.Right) && webView.CanGoForward)
        {
            webView.GoForward();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }
}

/// <summary>
/// Only the windows entry is read; System.Text.Json ignores other properties by default.
/// </summary>
internal sealed class DesktopUpdateManifest
{
    [JsonPropertyName("windows")]
    public DesktopRelease? Windows { get; init; }
}

/// <summary>
/// Because the properties are required, deserialization throws if version, url or sha256 is absent,
/// and the update check's catch reports that as a failed check.
/// </summary>
internal sealed class DesktopRelease
{
    [JsonPropertyName("version")]
    public required string Version { get; init; }

    [JsonPropertyName("url")]
    public required string Url { get; init; }

    [JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }
}
