namespace Jalradex;

/// <summary>
/// Appends timestamped lines to jalradex.log in the data folder. Called from any thread; a line
/// that cannot be written is dropped.
/// </summary>
static class Log
{
    private static readonly object Gate = new();

    internal static void Info(string message) => Write(message);

    internal static void Error(string message, Exception? error) =>
        Write("ERROR " + message + (error == null ? "" : ": " + error));

    private static void Write(string line)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Program.DataFolder);
                File.AppendAllText(Path.Combine(Program.DataFolder, "jalradex.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine);
            }
            catch { /* logging must never take the app down */ }
        }
    }
}
