// Stand-in for the WebView2 WinForms control: it shows a page's text and its links instead of rendering it.
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly FlowLayoutPanel page = new()
    {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        FlowDirection = FlowDirection.TopDown,
        BackColor = Color.White,
        ForeColor = Color.Black,
    };

    public WebView2() => Controls.Add(page);

    public CoreWebView2 CoreWebView2 { get; private set; }
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

    public Uri Source
    {
        get => CoreWebView2?.Source;
        set => CoreWebView2.Navigate(value.AbsoluteUri);
    }

    public bool CanGoBack => CoreWebView2?.CanGoBack == true;
    public bool CanGoForward => CoreWebView2?.CanGoForward == true;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        CoreWebView2 = new(Show);
        return Task.CompletedTask;
    }

    public void Reload() => CoreWebView2.Go(0);

    public void GoBack() => CoreWebView2.Go(-1);

    public void GoForward() => CoreWebView2.Go(1);

    // Shows the page's text and links in their order, one tag a break; a failed page shows nothing.
    private void Show(string html)
    {
        // A clicked link keeps the focus, so the view takes it before the link goes and keys reach the form again.
        if (page.ContainsFocus) Focus();
        page.Controls.Clear();
        string[] parts = Regex.Split(html ?? string.Empty, "<a\\b([^>]*)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        for (int part = 0; part < parts.Length; part += 3)
        {
            foreach (string line in WebUtility.HtmlDecode(Regex.Replace(parts[part], "<[^>]+>", "\n")).Split('\n'))
            {
                if (line.Trim().Length > 0) page.Controls.Add(new Label { Text = line.Trim(), AutoSize = true });
            }
            if (part + 2 >= parts.Length) break;
            string href = Regex.Match(parts[part + 1], "href=[\"']([^\"']*)").Groups[1].Value;
            bool newWindow = parts[part + 1].Contains("_blank");
            LinkLabel link = new() { Text = parts[part + 2], AutoSize = true };
            link.LinkClicked += (_, _) => CoreWebView2.Follow(href, newWindow);
            page.Controls.Add(link);
        }
        NavigationCompleted?.Invoke(this, new(html != null));
    }
}
