// Stand-in for the Microsoft Edge WebView2 runtime, which cannot run under Mono: only the members Smart Hub
// calls, with the real signatures. It fetches pages over HTTP itself and has no browser process, so
// ProcessFailed is declared and never raised.
using System.Net.Http;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    // Like the runtime, it fails when the user data folder cannot be made.
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) =>
        Task.Run(() =>
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment();
        });
}

public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
}

public class CoreWebView2
{
    private static readonly HttpClient Http = new();
    private readonly List<Uri> history = new();
    private readonly Action<string> show;
    private int current = -1;

    internal CoreWebView2(Action<string> show) => this.show = show;

    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed { add { } remove { } }

    internal Uri Source => current < 0 ? null : history[current];
    internal bool CanGoBack => current > 0;
    internal bool CanGoForward => current < history.Count - 1;

    public void Navigate(string uri)
    {
        // A new page drops the forward history, as in a browser.
        history.RemoveRange(current + 1, history.Count - current - 1);
        history.Add(new Uri(uri));
        Go(1);
    }

    // Moves through the history by step (0 reloads) and hands the page on to be shown, null when it failed.
    internal async void Go(int step)
    {
        Uri uri = history[current += step];
        string html = null;
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(uri);
            if ((int)response.StatusCode < 400) html = await response.Content.ReadAsStringAsync();
        }
        catch (HttpRequestException)
        {
        }
        show(html);
    }

    // A link with target="_blank" asks for a new window; with none to open, an unhandled one is followed here.
    internal void Follow(string href, bool newWindow)
    {
        CoreWebView2NewWindowRequestedEventArgs request = new(new Uri(Source, href).AbsoluteUri);
        if (newWindow) NewWindowRequested?.Invoke(this, request);
        if (!request.Handled) Navigate(request.Uri);
    }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

    public bool IsSuccess { get; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Handled { get; set; }
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
}
