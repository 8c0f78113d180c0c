/*
 * Follows page notifications through to toasts and back. Each test raises a
 * CoreWebView2Notification on the UI thread and finds its toast by the body text. It then clicks,
 * dismisses or replies to the toast. It checks what reaches the page, either through the
 * notification's Shown and Clicks or through messages posted from the window. The xUnit collection
 * shares one App, so these tests run one after another against the same window.
 */
using Xunit;

namespace Jalradex.Tests;

[Collection("app")]
public class NotificationTests(App app)
{
    [Fact]
    public void Web_notification_becomes_a_toast_whose_click_brings_the_window_back_and_is_reported_once()
    {
        var notification = default(Microsoft.Web.WebView2.Core.CoreWebView2Notification);
        app.Ui(() => notification = app.Page.RaiseNotification("Ada", "Lunch at one?", iconUri: "/avatar.png"));
        var toast = App.Toast("Lunch at one?");
        var xml = toast.Content.GetXml();
        Assert.Contains("<text>Ada</text>", xml);
        // Passing an icon URI makes the toast carry an app-logo image.
        Assert.Contains("placement=\"appLogoOverride\"", xml);
        App.Until(() => notification.Shown);

        app.PutAway();
        toast.Click();
        // The first activation both restores the window and reports one click to the page.
        App.Until(() => app.IsBack() && notification.Clicks == 1);

        // The same toast activated again: the window comes back, no second click is reported.
        app.PutAway();
        toast.Click();
        App.Until(app.IsBack);
        Assert.Equal(1, notification.Clicks);
    }

    [Fact]
    public void Swiped_toast_is_forgotten_and_a_timed_out_one_still_reports_its_click()
    {
        var notification = default(Microsoft.Web.WebView2.Core.CoreWebView2Notification);
        app.Ui(() => notification = app.Page.RaiseNotification("Bo", "See you"));
        var toast = App.Toast("See you");
        // After a swipe the notification is forgotten; a later click still restores the window but
        // leaves Clicks at zero.
        toast.Dismiss();
        Assert.Empty(App.Toasts("See you"));

        app.PutAway();
        toast.Click();
        App.Until(app.IsBack);
        Assert.Equal(0, notification.Clicks);

        // Timed out into the notification center, then clicked there.
        app.Ui(() => notification = app.Page.RaiseNotification("Bo", "Later then"));
        toast = App.Toast("Later then");
        // Unlike a swipe, a timeout keeps the notification known, so the later click is still
        // reported.
        toast.Dismiss(Windows.UI.Notifications.ToastDismissalReason.TimedOut);
        toast.Click();
        App.Until(() => notification.Clicks == 1);
    }

    [Fact]
    public void Inline_reply_posts_the_text_to_the_page_and_a_blank_reply_posts_nothing()
    {
        // With this reply: tag the toast is expected to offer a text input with the id text.
        app.Ui(() => app.Page.RaiseNotification("Cy", "Are you coming?", tag: "reply:room-7"));
        var toast = App.Toast("Are you coming?");
        Assert.Contains("hint-inputId=\"text\"", toast.Content.GetXml());

        // The whitespace-only reply goes first; the Single check below shows it posted no reply
        // message.
        toast.Click("Send", "   ");
        toast.Click("Send", "On my way");
        App.Until(() => app.Page.PostedMessages().Any(m => m.Contains("On my way")));
        Assert.Single(app.Page.PostedMessages(), m => m.Contains("\"reply\""));
        Assert.Contains("{\"type\":\"reply\",\"tag\":\"reply:room-7\",\"text\":\"On my way\"}", app.Page.PostedMessages());
    }
}
