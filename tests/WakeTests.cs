/*
 * A second Main with a link must wake the hidden window, open that page, and leave nothing for
 * Take.
 */
using Xunit;

namespace Jalradex.Tests;

[Collection("app")]
public class WakeTests(App app)
{
    [Fact]
    public void Second_launch_with_a_link_wakes_the_window_and_opens_its_page()
    {
        app.PutAway();
        App.Main("jalradex://chat/7");
        App.Until(() => app.IsBack() && app.Page.Source == MainForm.Origin + "/chat/7");
        Assert.Null(DeepLink.Take());
    }
}
