using System.Windows.Forms;
using Drawing2D = System.Drawing.Drawing2D;
using Text = System.Drawing.Text;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using System.Net.Http;
using Windows.Foundation;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using System.Xml.Linq;

namespace Jalradex;

/// <summary>
/// Raises real Windows toasts for Jalradex: web notifications, incoming calls and
/// finished downloads, and routes the toast activations back to the app.
/// </summary>
internal static class NativeNotifications
{
    private static Action? _restoreWindow;

    /// <summary>Toast activations arrive on a worker thread; the view only lives on the UI one.</summary>
    private static SynchronizationContext? _ui;

    private static Action<string>? _callAction;
    private static Action<string, string>? _reply;
    private static readonly Dictionary<string, CoreWebView2Notification> _live = new();

    private const string CallTag = "jalradex-incoming-call";

    /// <summary>
    /// Re-raises the call toast at a fixed interval while the call is ringing. The same
    /// tag is used every time, so the toast is replaced in place instead of stacking.
    /// </summary>
    private static System.Threading.Timer? _ringAgain;

    private static readonly TimeSpan RingEvery = TimeSpan.FromSeconds(12);

    public static void Initialize(NotifyIcon trayIcon, Action restoreWindow, Action<string>? onCallAction = null, Action<string, string>? onReply = null)
    {
        _restoreWindow = restoreWindow;
        _callAction = onCallAction;
        _reply = onReply;
        _ui = SynchronizationContext.Current;
        WarmUpToasts();
        ToastNotificationManagerCompat.OnActivated += args => _ui?.Post(_ =>
        {
                // Accept / Decline on an incoming-call toast. Checked before the rest
                // so the toast never opens as a tab.
                if (args.Argument.StartsWith("call="))
                {
                    // "call=" is five characters, so this leaves just the action, "accept" or
                    // "decline", which is handed on as it stands.
                    var action = args.Argument.Substring(5);
                    // Bring the window up before the answer is handed on.
                    if (action == "accept") _restoreWindow?.Invoke();
                    Log.Info("call toast: " + action);
                    _callAction?.Invoke(action);
                    return;
                }

                // "Reply" was answered without opening the app (a background toast):
                // the typed text is handed on together with the reply target.
                if (args.Argument.StartsWith("reply="))
                {
                    var target = ToastArguments.Parse(args.Argument)["reply"];
                    // A missing or non-string "text" entry counts as empty, and an empty or
                    // all-whitespace reply is dropped without a call.
                    var text = args.UserInput.TryGetValue("text", out var value) ? value as string ?? "" : "";
                    if (text.Trim().Length == 0) return;
                    Log.Info("toast reply to " + target);
                    _reply?.Invoke(target, text);
                    return;
                }

                if (args.Argument.StartsWith("file="))
                {
                    // A download just finished: open Explorer with that file already
                    // selected, inside its folder.
                    ShowInExplorer(ToastArguments.Parse(args.Argument)["file"]);
                    return;
                }

                if (args.Argument.StartsWith("open="))
                {
                    // The updater's toast: hand the download page to the default browser.
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                            ToastArguments.Parse(args.Argument)["open"])
                        {
                            UseShellExecute = true
                        });
                    }
                    catch (Exception e) { Log.Error("could not open the update link", e); }
                    return;
                }

                // Every activation that reaches this point restores the window, even when it
                // carries no tag or the tag is no longer tracked.
                _restoreWindow?.Invoke();

                if (!args.Argument.StartsWith("tag=")) return;
                var tag = args.Argument.Substring(4);
                // The entry is removed before ReportClicked so a second activation for the same
                // toast finds nothing and reports no second click.
                if (_live.TryGetValue(tag, out var notification))
                {
                    _live.Remove(tag);
                    notification.ReportClicked();
                }
            }, null);
    }

    private static void WarmUpToasts()
    {
        // Registering the notifier once, up front, keeps the first toast (which may be
        // a call ringing the user) from being the one that pays for it.
        try
        {
            ToastNotificationManagerCompat.CreateToastNotifier();
            Log.Info("toasts ready (aumid registered)");
        }
        catch (Exception e)
        {
            Log.Error("toasts unavailable — notifications will not appear", e);
        }
    }

    public static async void Show(CoreWebView2Notification notification)
    {
        // A fresh tag per toast, so two web notifications never share a toast or an entry in
        // _live.
        var tag = Guid.NewGuid().ToString("N");
        // Stored before the avatar is awaited, so the entry already exists when the toast can
        // first be clicked or dismissed.
        _live[tag] = notification;

        var builder = new ToastContentBuilder()
            .AddArgument("tag", tag)
            .AddText(string.IsNullOrEmpty(notification.Title) ? "Jalradex" : notification.Title);

        if (!string.IsNullOrEmpty(notification.Body))
        {
            builder.AddText(notification.Body);
        }

        // Inline reply: a notification whose tag begins with "reply:" gets a text box
        // and a send button that answers in the background.
        var eventTag = notification.Tag ?? "";
        // The whole event tag, prefix included, becomes the reply target handed to the reply
        // callback.
        if (eventTag.StartsWith("reply:"))
        {
            builder.AddInputTextBox("text", Strings.Get("replyPlaceholder")).AddButton(
                new ToastButton()
                    .SetContent(Strings.Get("send"))
                    .AddArgument("reply", eventTag)
                    .SetTextBoxId("text")
                    .SetBackgroundActivation());
        }

        // Awaited inside an async void method; on a slow fetch the toast waits up to the client's
        // five-second timeout, and any failure there only drops the avatar.
        var avatar = await CacheAvatarAsync(notification.IconUri);
        if (avatar != null)
            builder.AddAppLogoOverride(new Uri(avatar),
                ToastGenericAppLogoCrop.Circle);

        try
        {
            builder.Show(toast =>
            {
                toast.Tag = tag;
                // A toast the user or the app dismisses is forgotten here, on the UI thread with the
                // rest of _live; one that timed out can still be clicked in the notification center.
                toast.Dismissed += (_, e) =>
                {
                    if (e.Reason != ToastDismissalReason.TimedOut) _ui?.Post(_ => _live.Remove(tag), null);
                };
                // Activated is intentionally not handled here: every click arrives on
                // OnActivated, where the window is available and the event can be reported.
            });
            // Reported only once Show has returned without throwing.
            notification.ReportShown();
        }
        catch (Exception e)
        {
            // A toast that never appeared must not stay in _live, since no activation or dismissal
            // would ever remove it.
            _live.Remove(tag);
            Log.Error("could not show a toast", e);
        }
    }

    /// <summary>
    /// Shows the incoming-call toast with Answer / Decline buttons, each with its own
    /// round coloured icon, and keeps re-raising it until the call is cleared.
    /// </summary>
    public static void ShowCall(string caller, string subtitle, string avatarUri, bool video)
    {
        try
        {
            var accept = new ToastButton()
                .SetContent("Answer")
                .AddArgument("call", "accept");
            var decline = new ToastButton()
                .SetContent("Decline")
                .AddArgument("call", "decline")
                .SetBackgroundActivation();

            // Both glyphs are cached by name alone, so a changed glyph or colour only shows once
            // the old file in the temp folder is gone.
            var answerIcon = CallGlyph("answer", 0xE717, System.Drawing.Color.FromArgb(16, 124, 16));
            var declineIcon = CallGlyph("decline", 0xF405, System.Drawing.Color.FromArgb(196, 43, 28));
            if (answerIcon != null) accept.SetImageUri(new Uri(answerIcon));
            if (declineIcon != null) decline.SetImageUri(new Uri(declineIcon));

            var toast = new ToastContentBuilder()
                .SetToastScenario(ToastScenario.IncomingCall)
                .AddText(string.IsNullOrWhiteSpace(caller) ? "Incoming call" : caller)
                .AddText(string.IsNullOrWhiteSpace(subtitle)
                    ? (video ? "Incoming video call" : "Incoming call")
                    : subtitle)
                .AddAttributionText(video ? "Jalradex · video" : "Jalradex · voice")
                // The toast itself stays silent.
                .AddAudio(null, silent: true);

            toast.AddButton(accept);
            toast.AddButton(decline);

            // Blocks the calling thread until the avatar is cached or the fetch gives up, bounded
            // by the client's timeout; fetched on the pool, so a blocked UI thread cannot stall it.
            var avatar = Task.Run(() => CacheAvatarAsync(avatarUri)).GetAwaiter().GetResult();
            if (avatar != null)
                toast.AddAppLogoOverride(new Uri(avatar), ToastGenericAppLogoCrop.Circle);

            // The banner file is named after the avatar's cache file, so each caller gets one
            // banner and later calls reuse it.
            var banner = CallBanner(avatar);
            if (banner != null)
                toast.AddHeroImage(new Uri(banner));

            // Shown through ShowStyled with the fixed call tag, so a later call replaces an
            // earlier call toast rather than adding a second one.
            ShowStyled(toast, CallTag);
            Log.Info("ringing toast shown for " + caller);

            // Ring it again while the call is still in — the toast is replaced in
            // place, so it comes back on top of whatever covered it rather than
            // stacking one per repeat.
            _ringAgain?.Dispose();
            // The first repeat comes one interval after the first showing, and the timer runs on a
            // thread-pool thread; it keeps going until ClearCall disposes it or a new call
            // replaces it.
            _ringAgain = new System.Threading.Timer(_ =>
            {
                try { ShowStyled(toast, CallTag); }
                catch (Exception e) { Log.Error("could not re-raise the call toast", e); }
            }, null, RingEvery, RingEvery);
        }
        catch (Exception e)
        {
            Log.Error("could not show the call toast", e);
        }
    }

    private static void ShowStyled(ToastContentBuilder builder, string tag)
    {
        // The toolkit builder cannot set these attributes, so its XML is edited and shown through
        // the raw notifier.
        var xml = XDocument.Parse(builder.GetToastContent().GetContent());
        var toast = xml.Root!;

        // Standard toasts don't theme buttons unless this is on.
        toast.SetAttributeValue("useButtonStyle", "true");

        // Green for the "answer" action, red for "decline".
        foreach (var action in toast.Descendants("action"))
        {
            var args = (string?)action.Attribute("arguments") ?? "";
            // Matched by substring on the whole arguments string, so any button whose arguments
            // contain "accept" or "decline" is coloured.
            if (args.Contains("accept")) action.SetAttributeValue("hint-buttonStyle", "Success");
            else if (args.Contains("decline")) action.SetAttributeValue("hint-buttonStyle", "Critical");
        }

        var doc = new Windows.Data.Xml.Dom.XmlDocument();
        doc.LoadXml(xml.ToString());
        var raw = new Windows.UI.Notifications.ToastNotification(doc) { Tag = tag };
        ToastNotificationManagerCompat.CreateToastNotifier().Show(raw);
    }

    /// <summary>
    /// One of Segoe MDL2 Assets' glyphs as a small round image on a circle of the
    /// given colour, drawn once into the temp folder and reused after that.
    /// </summary>
    private static string? CallGlyph(string name, int glyph, System.Drawing.Color fill)
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "Jalradex", "ui");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name + "-disc.png");
            // A cached file wins, whatever colour or glyph is asked for this time.
            if (File.Exists(path)) return path;

            using var canvas = new System.Drawing.Bitmap(160, 160);
            using (var g = System.Drawing.Graphics.FromImage(canvas))
            {
                g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(System.Drawing.Color.Transparent);
                using var font = new System.Drawing.Font("Segoe MDL2 Assets", 64);
                g.DrawString(char.ConvertFromUtf32(glyph), font, System.Drawing.Brushes.White, new System.Drawing.PointF(16, 16));
            }

            // The glyph's own outline, so the round badge does not leave blank space
            // around it.
            var left = 160;
            var top = 160;
            var right = 0;
            var bottom = 0;
            for (var y = 0; y < 160; y++)
            for (var x = 0; x < 160; x++)
            {
                // Near-transparent antialiasing fringe is ignored so it does not widen the box; if
                // nothing is drawn, the loop leaves left above right and Math.Max below still
                // yields a 1×1 box.
                if (canvas.GetPixel(x, y).A <= 12) continue;
                if (x < left) left = x;
                if (y < top) top = y;
                if (x > right) right = x;
                if (y > bottom) bottom = y;
            }
            var trimmed = new System.Drawing.Rectangle(left, top, Math.Max(1, right - left + 1), Math.Max(1, bottom - top + 1));

            using var badge = new System.Drawing.Bitmap(64, 64);
            using (var g = System.Drawing.Graphics.FromImage(badge))
            {
                g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
                g.Clear(System.Drawing.Color.Transparent);
                using (var ring = new System.Drawing.SolidBrush(fill))
                    g.FillEllipse(ring, 0, 0, 64, 64);
                // An 18% margin keeps the glyph inside the circle: 64 * 0.18 is 11.52, leaving
                // about 52.5 px for the longer side.
                var gap = 64 * 0.18f;
                var maxSize = 64 - gap;
                // The smaller ratio keeps the aspect; a 40×60 outline gets 52.48 / 60, so it is
                // drawn about 35×52.5 and centred.
                var fit = Math.Min(maxSize / trimmed.Width, maxSize / trimmed.Height);
                var width = trimmed.Width * fit;
                var height = trimmed.Height * fit;
                g.DrawImage(canvas, new System.Drawing.RectangleF((64 - width) / 2f, (64 - height) / 2f, width, height), trimmed, System.Drawing.GraphicsUnit.Pixel);
            }
            badge.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return path;
        }
        catch (Exception e)
        {
            Log.Error("could not draw the " + name + " glyph", e);
            return null;
        }
    }

    /// <summary>
    /// The banner for the call toast: the caller's photo blurred into its colours with a
    /// coloured wash over it and a faint phone watermark. No text is drawn onto it.
    /// </summary>
    private static string? CallBanner(string? avatarPath)
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "Jalradex", "ui");
            Directory.CreateDirectory(dir);
            // Without a photo the name is "banner-plain", shared by every call that has no avatar.
            var path = Path.Combine(dir, "banner-" + (avatarPath == null ? "plain" : Path.GetFileNameWithoutExtension(avatarPath)) + ".png");
            if (File.Exists(path)) return path;

            using var image = new System.Drawing.Bitmap(364, 180);
            using (var g = System.Drawing.Graphics.FromImage(image))
            {
                g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBilinear;
                if (avatarPath != null)
                {
                    // A tiny copy of the photo, stretched over the whole banner, spreads
                    // its average colours everywhere.
                    using var portrait = new System.Drawing.Bitmap(avatarPath);
                    // The photo is shrunk to 10×10, then drawn 20 px past every edge so the blurry
                    // border sits outside the banner.
                    using var colors = new System.Drawing.Bitmap(portrait, new System.Drawing.Size(10, 10));
                    g.DrawImage(colors, new System.Drawing.Rectangle(-20, -20, 404, 220));
                }
                // Opaque without a photo, translucent over one.
                using (var wash = new Drawing2D.LinearGradientBrush(
                    new System.Drawing.Rectangle(0, 0, 364, 180),
                    System.Drawing.Color.FromArgb(avatarPath == null ? 255 : 205, 46, 147, 199),
                    System.Drawing.Color.FromArgb(avatarPath == null ? 255 : 205, 63, 208, 232),
                    35f))
                    g.FillRectangle(wash, 0, 0, 364, 180);

                using var watermarkFont = new System.Drawing.Font("Segoe MDL2 Assets", 96);
                using var watermarkBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(38, 255, 255, 255));
                g.DrawString(char.ConvertFromUtf32(0xE717), watermarkFont, watermarkBrush, new System.Drawing.PointF(214, 50));
            }
            image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return path;
        }
        catch (Exception e)
        {
            Log.Error("could not draw the call banner", e);
            return null;
        }
    }

    /// <summary>
    /// Stops the re-ringing and takes the call toast away.
    /// </summary>
    public static void ClearCall()
    {
        try
        {
            _ringAgain?.Dispose();
            _ringAgain = null;
            ToastNotificationManagerCompat.History.Remove(CallTag);
        }
        catch (Exception e) { Log.Error("could not clear the call toast", e); }
    }

    public static void ShowFile(string path)
    {
        try
        {
            new ToastContentBuilder()
                .AddArgument("file", path)
                .AddText("Download finished")
                .AddText(Path.GetFileName(path))
                .Show();
        }
        catch (Exception e) { Log.Error("could not show the download toast", e); }
    }

    private static void ShowInExplorer(string path)
    {
        try
        {
            // Opens the folder with the file highlighted inside it.
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
        }
        catch (Exception e) { Log.Error("could not open the folder for " + path, e); }
    }

    /// <summary>
    /// One shared client for every avatar download, with a timeout so a picture that
    /// never arrives cannot hold the toast up forever.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// The toast's image only accepts a local file, and the avatar is a remote URL —
    /// so it is fetched once and cached against its URL.
    /// </summary>
    private static async Task<string?> CacheAvatarAsync(string? uri)
    {
        // Any failure below, whether a bad URL, a non-image reply or an I/O error, gives null so
        // the toast shows without an avatar.
        if (string.IsNullOrWhiteSpace(uri)) return null;
        // A relative avatar path is resolved against the site the app shows.
        if (uri!.StartsWith("/")) uri = MainForm.Origin + uri;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var source)) return null;
        // Only http and https are fetched; file and other schemes are turned away.
        if (source.Scheme != Uri.UriSchemeHttp && source.Scheme != Uri.UriSchemeHttps) return null;

        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "Jalradex", "avatars");
            Directory.CreateDirectory(dir);

            string key;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                key = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(uri))).Replace("-", "").Substring(0, 16);

            var path = Path.Combine(dir, key + ".png");
            // A cached file is used with no freshness check; a changed picture behind the same URL
            // is not fetched again.
            if (File.Exists(path)) return path;

            using var response = await Http.GetAsync(source);
            if (!response.IsSuccessStatusCode) return null;
            // Saved with a .png name whatever image type the server returned.
            if (!(response.Content.Headers.ContentType?.MediaType ?? "").StartsWith("image/")) return null;
            var bytes = await response.Content.ReadAsByteArrayAsync();

            File.WriteAllBytes(path, bytes);
            return path;
        }
        catch
        {
            return null;
        }
    }
}
