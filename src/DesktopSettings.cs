using Microsoft.Win32;

namespace Jalradex;

/// <summary>The settings that live in Windows rather than in the web app.</summary>
static class DesktopSettings
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Jalradex";

    /// <summary>Whether Windows starts the app at sign-in, through the current user's Run key.</summary>
    internal static bool StartWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) != null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue(RunValue, $"\"{Program.ExePath}\" --startup");
            else key.DeleteValue(RunValue, false);
        }
    }
}
