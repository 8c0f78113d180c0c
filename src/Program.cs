using System.Reflection;
namespace Jalradex;

static class Program
{
    internal static string AppVersion =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion?.Split('+')[0] ?? "0.0.0";

    /// <summary>The user's data folder: the log, a handed-over link and the web view's profile.</summary>
    internal static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalradex");

    /// <summary>This program's file, for the entries that start it again.</summary>
    internal static string ExePath => Assembly.GetExecutingAssembly().Location;

    /// <summary>
    /// One instance in each user's session. A second launch hands its address over to the running
    /// instance and quietly gives up.
    /// </summary>
    private const string AppMutexName = @"Local\Jalradex";

    /// <summary>
    /// A second launch opens this event so the running instance's listener wakes and
    /// the window comes forward.
    /// </summary>
    private const string WakeEventName = @"Local\Jalradex.Wake";

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        string? launchUri = null;
        var startedAutomatically = false;
        foreach (var argument in args)
        {
            if (argument.StartsWith("jalradex:", StringComparison.OrdinalIgnoreCase))
                launchUri = argument;
            else if (argument.Equals("--startup", StringComparison.OrdinalIgnoreCase))
                startedAutomatically = true;
        }

        var mutex = new Mutex(false, AppMutexName);
        try
        {
            // A zero timeout only tests ownership; a running instance makes this launch hand over
            // its link and wake it, then exit.
            if (!mutex.WaitOne(0, false))
            {
                if (launchUri != null) DeepLink.HandOver(launchUri);
                WakeTheRunningApp();
                return;
            }

            // Taken over from the previous name before anything else reads or writes the user's
            // data folder; only the instance that is allowed to run gets here.
            FormerName.MoveIn();

            // A bug that escapes every catch site used to tear the whole app down with no trace of why.
            Application.ThreadException += (_, e) => Log.Error("Unhandled exception on the UI thread", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("Unhandled exception", e.ExceptionObject as Exception);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Log.Error("Unobserved task exception", e.Exception);
                // Marked observed so an unobserved task fault is only logged.
                e.SetObserved();
            };
            Log.Info("──────── started | version " + AppVersion + " | " + Environment.OSVersion.VersionString
                     + (startedAutomatically ? " | at sign-in" : ""));
            DeepLink.Register();

            // Re-applies an autostart setting that is already on, so the Windows entry is
            // written again for this copy of the app.
            if (DesktopSettings.StartWithWindows)
            {
                // Writing the value that was just read re-applies the autostart entry.
                DesktopSettings.StartWithWindows = true;
            }

            Application.Run(new MainForm(launchUri, startedAutomatically));
            Log.Info("exited");
        }
        finally
        {
            // Disposed only when the message loop ends, so the name stays held for the whole run.
            mutex.Dispose();
        }
    }

    /// <summary>
    /// Wakes the running instance and brings it back to the foreground.
    /// </summary>
    private static void WakeTheRunningApp()
    {
        try
        {
            // OpenExisting only succeeds once the instance has created it — i.e. is listening.
            if (EventWaitHandle.TryOpenExisting(WakeEventName, out var wake))
                using (wake) wake.Set();
        }
        catch { /* nothing running yet: a normal first launch */ }
    }

    /// <summary>
    /// Waits for the wake event on a dedicated background thread and calls
    /// <paramref name="onWake"/> each time it is signalled.
    /// </summary>
    internal static void ListenForWake(Action onWake)
    {
        // AutoReset: one wake-up releases one waiting listener, and the event goes
        // straight back to unsignaled.
        var wake = new EventWaitHandle(false, EventResetMode.AutoReset, WakeEventName);
        // Runs on a background thread, so onWake must marshal to the UI thread itself; the thread
        // never ends and does not keep the process alive.
        new Thread(() =>
        {
            while (true)
            {
                wake.WaitOne();
                onWake();
            }
        }) { IsBackground = true, Name = "Jalradex wake listener" }.Start();
    }
}
