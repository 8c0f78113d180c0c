using System.Configuration;
using System.Drawing;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Jalradex;

/// <summary>
/// The main window: the title bar over the web view that shows the web app, a tray icon, and the
/// toasts, wake-ups and update check joined to them.
/// </summary>
sealed class MainForm : Form
{
    /// <summary>The web app's address, from App.config.</summary>
    internal static string Origin = ConfigurationManager.AppSettings["Origin"];

    private readonly string? _launchUri;
    private readonly TitleBar _bar;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly NotifyIcon _tray;

    internal MainForm(string? launchUri, bool startedAutomatically)
    {
        _launchUri = launchUri;
        Text = "Jalradex";
        // The title bar draws the frame.
        FormBorderStyle = FormBorderStyle.None;
        Size = new Size(1200, 800);
        StartPosition = FormStartPosition.CenterScreen;
        if (startedAutomatically) WindowState = FormWindowState.Minimized;

        _bar = new TitleBar(this, Icon);
        _bar.RefreshRequested += () => _web.CoreWebView2?.Reload();
        _bar.HomeRequested += () => _web.CoreWebView2?.Navigate(Origin);
        // The web view first, so the bar docks before it fills what is left.
        Controls.Add(_web);
        Controls.Add(_bar);
        Resize += (_, _) => _bar.SyncMaximiseGlyph();

        _tray = new NotifyIcon { Icon = Icon, Text = "Jalradex", Visible = true };
        _tray.Click += (_, _) => RestoreWindow();
        FormClosed += (_, _) => _tray.Dispose();
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Here the window exists and this is the UI thread, which NativeNotifications captures.
        NativeNotifications.Initialize(_tray, RestoreWindow, OnCallAction, OnReply);
        Program.ListenForWake(() => BeginInvoke(new Action(Wake)));
        UpdateCheck.Start();
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataFolder, "WebView2"));
            await _web.EnsureCoreWebView2Async(environment);
            var core = _web.CoreWebView2;
            core.NotificationReceived += (_, args) =>
            {
                args.Handled = true;
                NativeNotifications.Show(args.Notification);
            };
            core.DownloadStarting += (_, args) =>
            {
                var download = args.DownloadOperation;
                download.StateChanged += (_, _) =>
                {
                    if (download.State == CoreWebView2DownloadState.Completed)
                        NativeNotifications.ShowFile(download.ResultFilePath);
                };
            };
            core.WebMessageReceived += (_, args) => OnWebMessage(args.WebMessageAsJson);
            core.Navigate(_launchUri == null ? Origin : DeepLink.PageOf(_launchUri));
        }
        catch (Exception error) { Log.Error("the web view could not start", error); }
    }

    private void OnWebMessage(string json)
    {
        try
        {
            using var message = JsonDocument.Parse(json);
            var root = message.RootElement;
            switch (Field(root, "type"))
            {
                case "incoming-call":
                    var caller = Field(root, "caller");
                    var subtitle = Field(root, "subtitle");
                    var avatar = Field(root, "avatar");
                    var video = root.TryGetProperty("video", out var v) && v.ValueKind == JsonValueKind.True;
                    // Off the UI thread: ShowCall blocks while the avatar is fetched.
                    Task.Run(() => NativeNotifications.ShowCall(caller, subtitle, avatar, video));
                    break;
                case "call-ended":
                    NativeNotifications.ClearCall();
                    break;
            }
        }
        catch (Exception e) { Log.Error("could not read a message from the page", e); }
    }

    private static string? Field(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private void OnCallAction(string action) => PostToPage(new { type = "call-action", action });

    private void OnReply(string tag, string text) => PostToPage(new { type = "reply", tag, text });

    private void PostToPage(object message) => _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));

    /// <summary>A second launch woke this one: come forward, and open the link it left, if any.</summary>
    private void Wake()
    {
        RestoreWindow();
        var link = DeepLink.Take();
        if (link != null) _web.CoreWebView2?.Navigate(DeepLink.PageOf(link));
    }

    private void RestoreWindow()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }
}
