/*
 * Checks the shared app after start: the logged version, the start page taken from the launch
 * link, the bar colour, and the bar's refresh and home buttons.
 */
using System.Drawing;
using Xunit;

namespace Jalradex.Tests;

[Collection("app")]
public class StartTests(App app)
{
    [Fact]
    public void Start_logs_the_version_and_opens_the_launch_links_page_under_a_dark_bar()
    {
        Assert.Contains("started | version 1.0.0", app.Log);
        Assert.Equal(MainForm.Origin + "/chat/42", app.StartPage);
        Assert.Equal(Color.FromArgb(15, 23, 42).ToArgb(), app.Bar.BackColor.ToArgb());
    }

    [Fact]
    public void Refresh_reloads_the_page_and_Home_opens_Origin()
    {
        var loads = app.Page.Loads;
        var page = app.Page.Source;
        app.Ui(() => App.Click(app.Button("\uE72C")));
        // Loads rises by exactly one while Source stays the same, so refresh reloads rather than
        // navigates.
        Assert.Equal(loads + 1, app.Page.Loads);
        Assert.Equal(page, app.Page.Source);

        app.Ui(() => App.Click(app.Button("\uE80F")));
        Assert.Equal(MainForm.Origin, app.Page.Source);
    }
}
