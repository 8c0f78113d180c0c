// Stand-in for the Edge web view (Microsoft.Web.WebView2.WinForms and .Core), which needs the Edge
// WebView2 runtime and cannot run here. It renders no page: the control paints the address it
// shows. The page's side (a notification, a message, a finished download) is played by the calls
// marked "page side", and what the app sent the page can be read back.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            TextRenderer.DrawText(e.Graphics, "Web view stand-in\n" + (CoreWebView2?.Source ?? "(not started)"),
                Font, ClientRectangle, Color.DimGray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        readonly Control _view;
        readonly List<string> _posted = new();

        internal CoreWebView2(Control view) => _view = view;

        public string Source { get; private set; } = "about:blank";

        /// <summary>Page side: how many times a page was loaded, by Navigate or Reload.</summary>
        public int Loads { get; private set; }

        public event EventHandler<CoreWebView2NotificationReceivedEventArgs> NotificationReceived;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        public void Navigate(string uri)
        {
            Source = uri;
            Reload();
        }

        public void Reload()
        {
            Loads++;
            _view.Invalidate();
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (_posted) _posted.Add(webMessageAsJson);
        }

        /// <summary>Page side: the messages the app posted to the page, oldest first.</summary>
        public string[] PostedMessages()
        {
            lock (_posted) return _posted.ToArray();
        }

        /// <summary>Page side: the page raises a web notification.</summary>
        public CoreWebView2Notification RaiseNotification(string title, string body, string tag = null, string iconUri = null)
        {
            var notification = new CoreWebView2Notification { Title = title, Body = body, Tag = tag, IconUri = iconUri };
            NotificationReceived?.Invoke(this, new CoreWebView2NotificationReceivedEventArgs { Notification = notification });
            return notification;
        }

        /// <summary>Page side: the page posts a message (JSON) to the app.</summary>
        public void PostFromPage(string json) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json });

        /// <summary>Page side: a download starts and finishes into the given file.</summary>
        public void FinishDownload(string resultFilePath)
        {
            var operation = new CoreWebView2DownloadOperation { ResultFilePath = resultFilePath };
            DownloadStarting?.Invoke(this, new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation });
            operation.Complete();
        }
    }

    public class CoreWebView2NotificationReceivedEventArgs : EventArgs
    {
        public CoreWebView2Notification Notification { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2Notification
    {
        public string Title { get; internal set; }
        public string Body { get; internal set; }
        public string Tag { get; internal set; }
        public string IconUri { get; internal set; }

        /// <summary>Page side: whether the app reported the notification shown, and its clicks.</summary>
        public bool Shown { get; private set; }
        public int Clicks { get; private set; }

        public void ReportShown() => Shown = true;
        public void ReportClicked() => Clicks++;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
    }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public class CoreWebView2DownloadOperation
    {
        public CoreWebView2DownloadState State { get; private set; } = CoreWebView2DownloadState.InProgress;
        public string ResultFilePath { get; internal set; }
        public event EventHandler<object> StateChanged;

        internal void Complete()
        {
            State = CoreWebView2DownloadState.Completed;
            StateChanged?.Invoke(this, null);
        }
    }
}
