/*
 * Drives the call notification from both ends. A page message raises an incoming-call toast, and
 * its Answer and Decline buttons post call-action messages back to the page. A ShowCall started on
 * the UI thread must not block. A call-ended message must remove the ringing toast for good.
 */
using Xunit;

namespace Jalradex.Tests;

[Collection("app")]
public class CallTests(App app)
{
    [Fact]
    public void Incoming_call_rings_until_it_ends_and_its_buttons_answer_the_page()
    {
        app.Ui(() => app.Page.PostFromPage(
            "{\"type\":\"incoming-call\",\"caller\":\"Dee\",\"subtitle\":\"Design review\",\"avatar\":\"/avatar.png\",\"video\":true}"));
        var toast = App.Toast("Design review");
        var xml = toast.Content.GetXml();
        Assert.Contains("scenario=\"incomingCall\"", xml);
        Assert.Contains("hint-buttonStyle=\"Success\"", xml);
        Assert.Contains("hint-buttonStyle=\"Critical\"", xml);

        // The window is put away first so Answer can be seen to bring it back; Decline is checked
        // only for its posted message.
        app.PutAway();
        toast.Click("Answer");
        App.Until(() => app.IsBack() && app.Page.PostedMessages().Contains("{\"type\":\"call-action\",\"action\":\"accept\"}"));
        toast.Click("Decline");
        App.Until(() => app.Page.PostedMessages().Contains("{\"type\":\"call-action\",\"action\":\"decline\"}"));

        // Rung again in place: a new toast under the same tag.
        App.Until(() => App.Toasts("Design review").Length == 1, 15);

        app.Ui(() => app.Page.PostFromPage("{\"type\":\"call-ended\"}"));
        App.Until(() => App.Toasts("Design review").Length == 0);
        // Once the toast is gone, the long sleep shows that nothing rings it again under the same
        // tag.
        Thread.Sleep(13_000);
        Assert.Empty(App.Toasts("Design review"));
    }

    [Fact]
    public void Call_raised_on_the_ui_thread_with_an_avatar_not_yet_cached_still_rings()
    {
        var raised = app.Form.BeginInvoke(() =>
            NativeNotifications.ShowCall("Eve", "Stand-up", "/avatar.png?" + Guid.NewGuid().ToString("N"), false));
        // If the UI thread is blocked, the BeginInvoke wait handle times out after ten seconds.
        Assert.True(raised.AsyncWaitHandle.WaitOne(10_000), "the UI thread hung in ShowCall");
        App.Toast("Stand-up");
        // Clears the call so the ringing toast does not carry over into later tests that share the
        // app.
        NativeNotifications.ClearCall();
    }
}
