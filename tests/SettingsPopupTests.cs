/*
 * Opens the settings popup from its bar button and flips the popup's only check box twice, reading
 * the start-with-Windows setting after each click.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Jalradex.Tests;

[Collection("app")]
public class SettingsPopupTests(App app)
{
    [Fact]
    public void Settings_button_opens_the_popup_whose_row_flips_start_with_Windows()
    {
        var settings = app.Button("\uE713");
        SettingsPopup popup = null;
        app.Ui(() =>
        {
            App.Click(settings);
            popup = Application.OpenForms.OfType<SettingsPopup>().Single();
        });
        try
        {
            // The popup's top must match the button's bottom edge in screen coordinates.
            app.Ui(() => Assert.Equal(settings.PointToScreen(new Point(0, settings.Height)).Y, popup.Top));
            var row = popup.Controls.OfType<CheckBox>().Single();
            app.Ui(() => App.Click(row));
            Assert.True(DesktopSettings.StartWithWindows);
            app.Ui(() => App.Click(row));
            Assert.False(DesktopSettings.StartWithWindows);
        }
        finally { app.Ui(popup.Close); }
    }
}
