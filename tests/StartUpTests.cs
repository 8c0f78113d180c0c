/*
 * Exercises start-up helpers outside the window. They move the data folder from its former name,
 * register the jalradex link scheme and the Run entry under the current user's registry, and hand
 * a link over for a single later Take. The registry checks read back what Register and
 * StartWithWindows wrote, and Run returns null when the key or its value is missing.
 */
using Microsoft.Win32;
using Xunit;

namespace Jalradex.Tests;

[Collection("app")]
public class StartUpTests(App app)
{
    [Fact]
    public void MoveIn_takes_over_the_former_data_folder_but_leaves_an_existing_one_alone()
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var root = Path.Combine(app.Site, "former");
        // XDG_DATA_HOME points MoveIn at a scratch root; finally restores the previous value, or
        // null if it was unset.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "Jalradex Desktop"));
            File.WriteAllText(Path.Combine(root, "Jalradex Desktop", "settings.json"), "old");
            FormerName.MoveIn();
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "Jalradex", "settings.json")));
            Assert.False(Directory.Exists(Path.Combine(root, "Jalradex Desktop")));

            Directory.CreateDirectory(Path.Combine(root, "Jalradex Desktop"));
            File.WriteAllText(Path.Combine(root, "Jalradex Desktop", "settings.json"), "older");
            // The Jalradex folder already exists now, so MoveIn keeps its old content and leaves
            // the former folder in place.
            FormerName.MoveIn();
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "Jalradex", "settings.json")));
            Assert.True(Directory.Exists(Path.Combine(root, "Jalradex Desktop")));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
    }

    [Fact]
    public void Register_opens_jalradex_links_with_this_program()
    {
        DeepLink.Register();
        using var scheme = Registry.CurrentUser.OpenSubKey(@"Software\Classes\jalradex");
        Assert.Equal("URL:Jalradex", scheme.GetValue(""));
        // An empty URL Protocol value marks the key as a URL scheme for Windows.
        Assert.Equal("", scheme.GetValue("URL Protocol"));
        using var command = scheme.OpenSubKey(@"shell\open\command");
        // The command quotes the executable path and passes the clicked link as %1.
        Assert.Equal($"\"{typeof(MainForm).Assembly.Location}\" \"%1\"", command.GetValue(""));
        Assert.EndsWith("Jalradex.exe", typeof(MainForm).Assembly.Location);
    }

    [Fact]
    public void Handed_over_link_is_taken_once_and_both_link_forms_name_the_same_page()
    {
        DeepLink.HandOver("jalradex://a/b");
        var link = DeepLink.Take();
        // Take empties the handed-over link, so a second call returns null.
        Assert.Null(DeepLink.Take());
        Assert.Equal(MainForm.Origin + "/a/b", DeepLink.PageOf(link));
        Assert.Equal(MainForm.Origin + "/a/b", DeepLink.PageOf("jalradex:a/b"));
    }

    [Fact]
    public void StartWithWindows_writes_and_removes_the_Run_entry()
    {
        DesktopSettings.StartWithWindows = true;
        Assert.True(DesktopSettings.StartWithWindows);
        // The Run entry starts the program with a --startup argument.
        Assert.Equal($"\"{typeof(MainForm).Assembly.Location}\" --startup", Run());

        DesktopSettings.StartWithWindows = false;
        Assert.False(DesktopSettings.StartWithWindows);
        Assert.Null(Run());
    }

    static object Run()
    {
        using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // The null-conditional returns null when the Run key itself is missing.
        return run?.GetValue("Jalradex");
    }
}
