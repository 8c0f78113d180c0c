namespace Jalradex;

/// <summary>The app's name before it was Jalradex, whose data folder is taken over once.</summary>
static class FormerName
{
    private const string Name = "Jalradex Desktop";

    /// <summary>Moves the former data folder to Jalradex's, unless Jalradex already has one.</summary>
    internal static void MoveIn()
    {
        var current = Program.DataFolder;
        var former = Path.Combine(Path.GetDirectoryName(current)!, Name);
        if (!Directory.Exists(former) || Directory.Exists(current)) return;
        try
        {
            Directory.Move(former, current);
            Log.Info("data folder moved over from " + Name);
        }
        catch (Exception e) { Log.Error("could not move the data folder over from " + Name, e); }
    }
}
