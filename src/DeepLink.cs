using Microsoft.Win32;

namespace Jalradex;

/// <summary>
/// The jalradex: links: registered for the current user, and each names a page of the web app
/// (jalradex://chat/42 and jalradex:chat/42 both open {Origin}/chat/42).
/// </summary>
static class DeepLink
{
    private const string Scheme = "jalradex";

    /// <summary>Where a second launch leaves its link for the running instance.</summary>
    private static string HandedOver => Path.Combine(Program.DataFolder, "link.txt");

    internal static void Register()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            key.SetValue("", "URL:Jalradex");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{Program.ExePath}\" \"%1\"");
        }
        catch (Exception e) { Log.Error("could not register the jalradex: links", e); }
    }

    /// <summary>Leaves the link for the running instance, which takes it when woken.</summary>
    internal static void HandOver(string link)
    {
        try
        {
            Directory.CreateDirectory(Program.DataFolder);
            File.WriteAllText(HandedOver, link);
        }
        catch (Exception e) { Log.Error("could not hand the link over", e); }
    }

    /// <summary>The link a second launch left, once: it is deleted as it is taken.</summary>
    internal static string? Take()
    {
        if (!File.Exists(HandedOver)) return null;
        var link = File.ReadAllText(HandedOver);
        File.Delete(HandedOver);
        return link;
    }

    /// <summary>The web app's page that the link names.</summary>
    internal static string PageOf(string link) =>
        MainForm.Origin.TrimEnd('/') + "/" + link.Substring(Scheme.Length + 1).TrimStart('/');
}
