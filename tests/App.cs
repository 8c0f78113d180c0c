using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Jalradex;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Windows.UI.Notifications;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalradex.Tests;

/// <summary>
/// All test classes share this one App. Parallel runs are off because they share one window, one
/// registry and one toast history.
/// </summary>
[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<App> { }

/// <summary>
/// The program, started once as a user starts it (Program.Main, with a link, in a
/// dark theme), against a copy of stubs/site served on localhost, with its data in a temp folder.
/// </summary>
public sealed class App : IDisposable
{
    const string Theme = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public readonly string Site = Path.Combine(Path.GetTempPath(), "jalradex-test-" + Guid.NewGuid().ToString("N"));
    public readonly DateTime Started = DateTime.Now;
    readonly Process _server;
    internal MainForm Form;
    internal string StartPage;

    public App()
    {
        var port = FreePort();
        CopyFolder(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/site"), Path.Combine(Site, "site"));
        _server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{Site}/site\"")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
        // Waits until the server accepts a connection, so the program's first load does not meet a
        // refused port.
        Until(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch { return false; } });
        // Set before Main runs so the start page and Home resolve against the local server.
        MainForm.Origin = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Site, "data"));

        // The dark setting lives only while the program starts. StartTests checks the dark bar
        // this start gives.
        using (var theme = Registry.CurrentUser.CreateSubKey(Theme)) theme.SetValue("AppsUseLightTheme", 0);
        // Main keeps its thread for the program's life, so it runs apart from the constructor,
        // which goes on waiting. Dispose ends it by closing the form.
        new Thread(() => Main("jalradex://chat/42")).Start();
        // Ready once the WebView has left about:blank for the launch link's page.
        Until(() => (Form = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) != null && Page != null
                     && Page.Source != "about:blank");
        using (var theme = Registry.CurrentUser.CreateSubKey(Theme)) theme.DeleteValue("AppsUseLightTheme");
        // Kept now because later tests navigate the page away.
        StartPage = Page.Source;
    }

    /// <summary>Program's own entry point, as a launch with these arguments runs it.</summary>
    internal static void Main(params string[] args) => typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args });

    /// <summary>
    /// Null until the WebView2 control has its CoreWebView2.
    /// </summary>
    internal CoreWebView2 Page => Form?.Controls.OfType<WebView2>().Single().CoreWebView2;

    internal TitleBar Bar => Form.Controls.OfType<TitleBar>().Single();

    internal string Log => File.ReadAllText(Path.Combine(Program.DataFolder, "jalradex.log"));

    /// <summary>
    /// Runs on the form's thread and blocks until done. Exceptions, failed asserts included, come
    /// back to the caller.
    /// </summary>
    internal void Ui(Action action) => Form.Invoke(action);

    /// <summary>Puts the window away (Mono under Xvfb keeps no minimised state), to see it brought back.</summary>
    internal void PutAway() => Ui(() => Form.Hide());

    internal bool IsBack() => (bool)Form.Invoke(new Func<bool>(() => Form.Visible));

    /// <summary>The user's click on a control.</summary>
    internal static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });

    /// <summary>The title bar's button that shows this glyph.</summary>
    internal Control Button(string glyph) => Bar.Controls.Cast<Control>().Single(c =>
        (string)c.GetType().GetProperty("Glyph", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(c) == glyph);

    /// <summary>The toasts on screen whose XML holds this text.</summary>
    internal static ToastNotification[] Toasts(string text) =>
        ToastNotificationManagerCompat.History.GetHistory().Where(t => t.Content.GetXml().Contains(text)).ToArray();

    internal static ToastNotification Toast(string text)
    {
        // Two matching toasts on screen make this time out, not pick one.
        Until(() => Toasts(text).Length == 1);
        return Toasts(text)[0];
    }

    /// <summary>
    /// Polls every 50 ms and fails the test after the given seconds.
    /// </summary>
    internal static void Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(50);
        }
    }

    static int FreePort()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // from.Length + 1 skips the separator after from, so from must not end with one.
            var target = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    public void Dispose()
    {
        // The window closes before the server stops and the folder is deleted.
        Ui(() => Form.Close());
        _server.Kill();
        Directory.Delete(Site, true);
    }
}
