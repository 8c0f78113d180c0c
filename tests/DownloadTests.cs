/*
 * Finishing a download through the page raises a toast naming the file; its click tries to open
 * the folder, and the log shows that attempt failing.
 */
using Xunit;

namespace Jalradex.Tests;

[Collection("app")]
public class DownloadTests(App app)
{
    [Fact]
    public void Finished_download_shows_a_toast_whose_click_tries_to_show_the_file()
    {
        var file = Path.Combine(app.Site, "report.pdf");
        app.Ui(() => app.Page.FinishDownload(file));
        var toast = App.Toast("Download finished");
        Assert.Contains("<text>report.pdf</text>", toast.Content.GetXml());

        toast.Click();
        // explorer.exe does not exist here.
        App.Until(() => app.Log.Contains("could not open the folder for " + file));
    }
}
